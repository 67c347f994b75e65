/* The new UI's screen for SoftwareUpdatesViewModel: a plain layout binding the texts, lists and commands its view model exposes. */
using System.Windows.Controls;

namespace FennoLin.Views.NewUi.Screens
{
    public partial class SoftwareUpdatesScreen : UserControl
    {
        public SoftwareUpdatesScreen()
        {
            InitializeComponent();
        }
    }
}
