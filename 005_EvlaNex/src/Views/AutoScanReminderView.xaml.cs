/* Code-behind of the scheduled scan's reminder (--autoscanreminder): placed at the desktop's bottom-right corner when loaded. */
using System.Windows;
using FennoLin.Utils;

namespace EvlaNex.Views
{
    public partial class AutoScanReminderView : Window
    {
        public AutoScanReminderView()
        {
            InitializeComponent();
            Loaded += (s, e) => this.SetPositionToDesktopBottomRightCorner();
        }
    }
}
