/*
 * Stand-in for the MouseKeyHook package (Gma.System.MouseKeyHook Hook, IKeyboardEvents and
 * IKeyboardMouseEvents), written from 005's IssuesPopupGate: Hook.GlobalEvents installs a
 * system-wide low-level keyboard hook (SetWindowsHookEx, WH_KEYBOARD_LL) and raises KeyDown for
 * every key pressed in any program; disposing the events removes the hook. The hook runs on the
 * calling thread's message loop (the UI thread). Where user32 is missing (Mono on Linux),
 * GlobalEvents throws and the caller's try/catch decides.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Gma.System.MouseKeyHook
{
    public interface IKeyboardEvents
    {
        event KeyEventHandler KeyDown;
    }

    public interface IKeyboardMouseEvents : IKeyboardEvents, IDisposable
    {
    }

    public static class Hook
    {
        public static IKeyboardMouseEvents GlobalEvents()
        {
            return new GlobalKeyboardHook();
        }
    }

    internal sealed class GlobalKeyboardHook : IKeyboardMouseEvents
    {
        private const int WH_KEYBOARD_LL = 13;
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_SYSKEYDOWN = 0x0104;

        private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential)]
        private struct KBDLLHOOKSTRUCT
        {
            public int vkCode;
            public int scanCode;
            public int flags;
            public int time;
            public IntPtr dwExtraInfo;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        // Held in a field so the delegate Windows calls back is not collected while the hook lives.
        private readonly LowLevelKeyboardProc _proc;
        private IntPtr _hook;

        public event KeyEventHandler KeyDown;

        public GlobalKeyboardHook()
        {
            _proc = HookProc;
            _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(null), 0);
            if (_hook == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        private IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0 && (wParam.ToInt32() == WM_KEYDOWN || wParam.ToInt32() == WM_SYSKEYDOWN))
            {
                var data = (KBDLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(KBDLLHOOKSTRUCT));
                var args = new KeyEventArgs((Keys)data.vkCode | Control.ModifierKeys);
                KeyDown?.Invoke(this, args);
                // A handler that handled the key keeps it from the other programs.
                if (args.Handled)
                    return (IntPtr)1;
            }
            return CallNextHookEx(_hook, nCode, wParam, lParam);
        }

        public void Dispose()
        {
            if (_hook == IntPtr.Zero)
                return;
            UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
        }
    }
}
