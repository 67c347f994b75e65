/* The new UI's screen for GetHelpViewModel: a plain layout binding the texts, lists and commands its view model exposes. */
using System.Windows;
using System.Windows.Controls;
using FennoLin.ViewModels.NewUi.Screens;

namespace FennoLin.Views.NewUi.Screens
{
    public partial class GetHelpScreen : UserControl
    {
        public GetHelpScreen()
        {
            InitializeComponent();
        }

        // Leaving the email box marks it touched, so a wrong address shows its error before a send.
        void EmailBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (DataContext is GetHelpViewModel vm) vm.EmailTouched = true;
        }
    }
}
