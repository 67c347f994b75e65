using System.Windows;
using FennoLin.Utils;

namespace EvlaNex.Views {
    public partial class AutoTuneupResultView {
        public AutoTuneupResultView() {
            InitializeComponent();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e) {
            this.SetPositionToDesktopBottomRightCorner();
        }

        private void Button_Click(object sender, RoutedEventArgs e) {
            Close();
        }
    }
}
