/* The new UI's screen for RemovedItemsViewModel: a plain layout binding the texts, lists and commands its view model exposes. */
using System.Windows.Controls;

namespace FennoLin.Views.NewUi.Screens
{
    public partial class RemovedItemsScreen : UserControl
    {
        public RemovedItemsScreen()
        {
            InitializeComponent();
        }
    }
}
