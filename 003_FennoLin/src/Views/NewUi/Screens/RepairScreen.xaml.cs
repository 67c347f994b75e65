/* The new UI's screen for RepairViewModel: a plain layout binding the texts, lists and commands its view model exposes. */
using System.Windows.Controls;

namespace FennoLin.Views.NewUi.Screens
{
    public partial class RepairScreen : UserControl
    {
        public RepairScreen()
        {
            InitializeComponent();
        }
    }
}
