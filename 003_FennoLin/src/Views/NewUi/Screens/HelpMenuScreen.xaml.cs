/* The new UI's screen for HelpMenuViewModel: a plain layout binding the texts, lists and commands its view model exposes. */
using System.Windows.Controls;

namespace FennoLin.Views.NewUi.Screens
{
    public partial class HelpMenuScreen : UserControl
    {
        public HelpMenuScreen()
        {
            InitializeComponent();
        }
    }
}
