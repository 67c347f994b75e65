/* The new UI's screen for ResultDetailViewModel: a plain layout binding the texts, lists and commands its view model exposes. */
using System.Windows.Controls;

namespace FennoLin.Views.NewUi.Screens
{
    public partial class ResultDetailScreen : UserControl
    {
        public ResultDetailScreen()
        {
            InitializeComponent();
        }
    }
}
