using System.Windows;
using FennoLin.Utils;

namespace EvlaNex.Views {
    public partial class OneTimeOfferPopupView {
        public OneTimeOfferPopupView() {
            InitializeComponent();
            Loaded += SubscriptionExpiredPopupView_Loaded;
        }

        private void SubscriptionExpiredPopupView_Loaded(object sender, RoutedEventArgs e) {
            this.SetPositionToDesktopBottomRightCorner();
        }

        private void Button_Click(object sender, RoutedEventArgs e) {
            Close();
        }
    }
}
