/* Code-behind of the register reminder (--showregisterreminder): placed at the desktop's bottom-right corner when loaded. */
using System.Windows;
using FennoLin.Utils;

namespace EvlaNex.Views
{
    public partial class ReminderView : Window
    {
        public ReminderView()
        {
            InitializeComponent();
            Loaded += (s, e) => this.SetPositionToDesktopBottomRightCorner();
        }
    }
}
