using System.Windows;
using FennoLin.Utils;

namespace EvlaNex.Views
{
    /// <summary>
    /// Interaction logic for SubscriptionExpiredPopupView.xaml
    /// </summary>
    public partial class SubscriptionExpiredPopupView : Window
    {
        public SubscriptionExpiredPopupView()
        {
            this.InitializeComponent();
            this.Loaded += this.SubscriptionExpiredPopupView_Loaded;
        }

        private void SubscriptionExpiredPopupView_Loaded(object sender, RoutedEventArgs e)
        {
            this.SetPositionToDesktopBottomRightCorner();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
