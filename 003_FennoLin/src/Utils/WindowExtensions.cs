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

            window.Left = SystemParameters.WorkArea.Right - window.Width - margin;
            window.Top = SystemParameters.WorkArea.Bottom - window.Height - margin;
        }
    }
}
