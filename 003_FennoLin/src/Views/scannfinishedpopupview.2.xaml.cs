/*
 * Shows a scan-finished notification window that positions itself on load, stays fully visible for
 * four seconds, fades out over five, then closes itself.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using FennoLin.Utils;
using FennoLin.ViewModels;

namespace FennoLin.Views
{
    /// <summary>
    /// Interaction logic for ScannFinishedPopupView.xaml
    /// </summary>
    public partial class ScannFinishedPopupView : Window
    {
        public ScannFinishedPopupView(ScannFinishedPopupViewModel viewModel)
        {
            InitializeComponent();
            this.Loaded += ScannFinishedPopupView_Loaded;
            this.DataContext = viewModel;
        }

        private async void ScannFinishedPopupView_Loaded(object sender, RoutedEventArgs e)
        {
            this.SetPositionToDesktopBottomRightCorner();
            // Timeline: opacity stays 1 from load to about 4 s, falls to 0 between about 4 s and 9
            // s, and the window closes at about 9 s.
            await Task.Delay(4000);

            this.BeginAnimation(OpacityProperty, new DoubleAnimation
            {
                To = 0,
                From = 1,
                Duration = new Duration(System.TimeSpan.FromSeconds(5))
            });
            await Task.Delay(5000);
            this.Close();
        }

        /// <summary>
        /// Lets the user dismiss the popup before the timed close.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
