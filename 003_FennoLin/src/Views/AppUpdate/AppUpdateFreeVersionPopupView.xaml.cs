/*
 * Popup window that is bound to the view model passed to its constructor. The user can drag it by
 * holding the left button and close it with a button. On load it moves itself to the desktop's
 * bottom-right corner unless the caller has set SkipSettingWindowPosition first.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FennoLin.ViewModels.AppUpdate;
using FennoLin.Utils;

namespace FennoLin.Views.AppUpdate
{
    /// <summary>
    /// Interaction logic for AppUpdateFreeVersionPopupView.xaml
    /// </summary>
    public partial class AppUpdateFreeVersionPopupView : Window
    {
        public AppUpdateFreeVersionPopupView(AppUpdateFreeVersionPopupViewModel viewModel)
        {
            InitializeComponent();

            this.DataContext = viewModel;
        }
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so both the button and its state are
            // checked.
            if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (!this.SkipSettingWindowPosition)
            {
                this.SetPositionToDesktopBottomRightCorner();
            }
        }

        /// <summary>
        /// Read only in Window_Loaded, so it must be set before the window is shown.
        /// </summary>
        public bool SkipSettingWindowPosition { get; set; }
    }
}
