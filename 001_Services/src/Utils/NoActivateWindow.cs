/*
 * Popups and alerts that appear on their own must not take the keyboard from what the user is
 * doing: the window is shown without activation and gets WS_EX_NOACTIVATE once it has a handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Services.Utils
{
    public static class NoActivateWindow
    {
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000;

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        public static void Apply(object window)
        {
            var w = window as Window;
            if (w == null) return;
            w.ShowActivated = false;
            var handle = new WindowInteropHelper(w).Handle;
            if (handle != IntPtr.Zero) SetStyle(handle);
            else w.SourceInitialized += (s, e) => SetStyle(new WindowInteropHelper(w).Handle);
        }

        private static void SetStyle(IntPtr hwnd)
        {
            SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_NOACTIVATE);
        }
    }
}
