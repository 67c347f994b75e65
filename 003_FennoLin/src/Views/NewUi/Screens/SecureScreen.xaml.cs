/* The new UI's screen for SecureViewModel: a plain layout binding the texts, lists and commands its view model exposes. */
using System.Windows.Controls;

namespace FennoLin.Views.NewUi.Screens
{
    public partial class SecureScreen : UserControl
    {
        public SecureScreen()
        {
            InitializeComponent();
        }
    }
}
