/*
 * Splits a raw Windows command line into separate arguments, using the same quoting rules the
 * shell applies. It then frees the native buffer the shell allocated. The file also declares a
 * delegate shape for window-message handlers that return whether they handled the message.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;

namespace Microsoft.Shell
{
    [SuppressUnmanagedCodeSecurity]
    internal static class NativeMethods
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "CommandLineToArgvW")]
        static extern IntPtr _CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string cmdLine, out int numArgs);

        [DllImport("kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
        private static extern IntPtr _LocalFree(IntPtr hMem);

        /// <summary>
        /// Each argv entry is a pointer to a UTF-16 string. Entry i is read at byte offset i times
        /// the pointer size, so in a 64-bit process entry 2 starts at byte 16.
        /// </summary>
        public static string[] CommandLineToArgvW(string cmdLine)
        {
            var argv = IntPtr.Zero;
            try
            {
                var numArgs = 0;
                argv = _CommandLineToArgvW(cmdLine, out numArgs);
                // With no arguments, Win32Exception takes the thread's last Win32 error as its
                // code and message.
                if (argv == IntPtr.Zero) throw new Win32Exception();
                var result = new string[numArgs];

                for (var i = 0; i < numArgs; i++)
                {
                    var currArg = Marshal.ReadIntPtr(argv, i*Marshal.SizeOf(typeof(IntPtr)));
                    result[i] = Marshal.PtrToStringUni(currArg);
                }

                return result;
            }
            finally
            {
                // The finally block frees the single block the shell call returned, even when
                // reading an entry throws.
                _LocalFree(argv);
            }
        }

        public delegate IntPtr MessageHandler(WM uMsg, IntPtr wParam, IntPtr lParam, out bool handled);
    }
}
