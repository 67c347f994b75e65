/*
 * Shows a popup in the bottom-right corner of the desktop, keeps it fully visible for 4 seconds,
 * fades it out over 5 seconds and then closes it, about 9 seconds in all; the button closes it at
 * once.
 */
#region

using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using FennoLin.Utils;
using FennoLin.ViewModels;

#endregion

namespace FennoLin.Views
{
    /// <summary>
    ///     Interaction logic for ScannFinishedPopupView.xaml
    /// </summary>
    public partial class ScannFinishedPopupView
    {
        #region Constructors

        public ScannFinishedPopupView(ScannFinishedPopupViewModel viewModel)
        {
            InitializeComponent();

            Loaded += ScannFinishedPopupView_Loaded;
            DataContext = viewModel;
        }

        private async void ScannFinishedPopupView_Loaded(object sender, RoutedEventArgs e)
        {
            this.SetPositionToDesktopBottomRightCorner();

            await Task.Delay(TimeSpan.FromSeconds(4));

            // The fade and the second delay both last 5 seconds, so Close runs just as the opacity
            // reaches 0.
            BeginAnimation(OpacityProperty, new DoubleAnimation { To = 0, From = 1, Duration = TimeSpan.FromSeconds(5) });

            await Task.Delay(TimeSpan.FromSeconds(5));
            Close();
        }

        #endregion

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
