using System.Windows;
using FennoLin.Utils;

namespace EvlaNex.Views {
    public partial class ServiceInstalledPopupView{
        public ServiceInstalledPopupView() {
            InitializeComponent();
            Loaded += OnLoad;
        }

        private async void OnLoad(object sender, RoutedEventArgs e) {
            this.SetPositionToDesktopBottomRightCorner();
        }

        private void Button_Click(object sender, RoutedEventArgs e) {
            Close();
        }
    }
}
