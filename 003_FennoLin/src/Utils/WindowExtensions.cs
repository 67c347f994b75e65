/*
 * Places a window against the bottom-right corner of the desktop work area, 10 units in from the
 * edges when its Title is empty.
 */
using System.Windows;

namespace FennoLin.Utils
{
    public static class WindowExtensions
    {
        public static void SetPositionToDesktopBottomRightCorner(this Window window)
        {
            int margin = 0;

            if (window.Title == "")
            {
                margin = 10;
            }

            // Width and Height are NaN when not set explicitly. In that case ActualWidth and
            // ActualHeight are used, and they hold real sizes only after layout.
            window.Left = SystemParameters.WorkArea.Right - (double.IsNaN(window.Width) ? window.ActualWidth : window.Width) - margin;
            window.Top = SystemParameters.WorkArea.Bottom - (double.IsNaN(window.Height) ? window.ActualHeight : window.Height) - margin;
        }
    }
}
