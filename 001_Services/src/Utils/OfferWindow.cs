/*
 * A sale popup opens behind the window the user is working in: it is prepared to show without
 * activation and off the top of the z-order, and once shown it is placed right below the
 * foreground window.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Services.Utils
{
    public static class OfferWindow
    {
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOACTIVATE = 0x0010;

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

        public static void PrepareBehind(Window window)
        {
            if (window == null) return;
            window.ShowActivated = false;
            window.Topmost = false;
        }

        public static void SendBehind(Window window)
        {
            if (window == null) return;
            var hwnd = new WindowInteropHelper(window).Handle;
            var front = GetForegroundWindow();
            if (hwnd == IntPtr.Zero || front == IntPtr.Zero || front == hwnd) return;
            SetWindowPos(hwnd, front, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        }
    }
}
