/* The new UI's screen for RemovedListViewModel: a plain layout binding the texts, lists and commands its view model exposes. */
using System.Windows.Controls;

namespace FennoLin.Views.NewUi.Screens
{
    public partial class RemovedListScreen : UserControl
    {
        public RemovedListScreen()
        {
            InitializeComponent();
        }
    }
}
