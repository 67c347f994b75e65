/*
 * Places a window in the bottom-right corner of the desktop work area, which excludes the taskbar.
 */
using System.Windows;
using System.Windows.Controls;

namespace FennoLin.Utils
{
    public static class WindowExtensions
    {
        public static void SetPositionToDesktopBottomRightCorner(this Window window)
        {
            var offset = 0;

            // check if we are showing popup or direct notification
            if (window.Title == "")
            {
                offset = 10;
            }

            // Example: work area right 1920, width 400 and an empty title give Left 1920 - 400 -
            // 10 = 1510.
            window.Left = SystemParameters.WorkArea.Right - window.Width - offset;
            window.Top = SystemParameters.WorkArea.Bottom - window.Height - offset;
        }
    }
}
