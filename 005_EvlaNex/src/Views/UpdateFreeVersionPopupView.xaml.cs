using System.Windows;
using FennoLin.Utils;
using FennoLin.ViewModels.AppUpdate;

namespace EvlaNex.Views
{
    /// <summary>
    /// Interaction logic for UpdateFreeVersionPopupView.xaml
    /// </summary>
    public partial class UpdateFreeVersionPopupView : Window
    {
        public UpdateFreeVersionPopupView(AppUpdateFreeVersionPopupViewModel viewModel
            ,Services.Interfaces.IPopupSourceService popupSourceService )
        {
            this.InitializeComponent();

            if (popupSourceService.IsSecondUpdateAvailablePopup)
            {
                viewModel.UrlSource = "notification2";
            }
            else
            {
                viewModel.UrlSource = "notification1";
            }


            this.DataContext = viewModel;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.SetPositionToDesktopBottomRightCorner();
            this.Activate();
        }
    }
}
