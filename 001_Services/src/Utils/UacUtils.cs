/*
 * Tells whether this process runs elevated (with the full administrator token under UAC).
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Services.Utils
{
    public static class UacUtils
    {
        private const uint TOKEN_QUERY = 0x0008;
        private const int TokenElevation = 20;

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr tokenHandle, int tokenInformationClass, out int tokenInformation, int tokenInformationLength, out int returnLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// The token's elevation flag on Windows; where the token cannot be asked, membership of the
        /// Administrators role.
        /// </summary>
        public static bool IsProcessElevated
        {
            get
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    IntPtr token = IntPtr.Zero;
                    try
                    {
                        if (OpenProcessToken(Process.GetCurrentProcess().Handle, TOKEN_QUERY, out token)
                            && GetTokenInformation(token, TokenElevation, out int elevated, sizeof(int), out _))
                            return elevated != 0;
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        if (token != IntPtr.Zero)
                            CloseHandle(token);
                    }
                }
                try
                {
                    using (var identity = WindowsIdentity.GetCurrent())
                        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }
}
