using System.Windows;
using FennoLin.Utils;

namespace EvlaNex.Views {
    public partial class AutoTuneupReminderView {
        public AutoTuneupReminderView() {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e) {
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            this.SetPositionToDesktopBottomRightCorner();
        }
    }
}
