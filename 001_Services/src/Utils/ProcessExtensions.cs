/*
 * Starts a program in the session of the signed-in user from the service (which runs as SYSTEM in
 * session 0): takes the active console session's user token, duplicates it as a primary token and
 * calls CreateProcessAsUser with that user's environment block.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Services.Utils
{
    public static class ProcessExtensions
    {
        private const int CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        private const int CREATE_NO_WINDOW = 0x08000000;
        private const int CREATE_NEW_CONSOLE = 0x00000010;
        private const uint INVALID_SESSION_ID = 0xFFFFFFFF;
        private const int STARTF_USESHOWWINDOW = 0x00000001;
        private const short SW_HIDE = 0;
        private const short SW_SHOW = 5;
        private const uint TOKEN_ALL_ACCESS = 0x000F01FF;
        private static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        private enum SECURITY_IMPERSONATION_LEVEL { SecurityAnonymous, SecurityIdentification, SecurityImpersonation, SecurityDelegation }
        private enum TOKEN_TYPE { TokenPrimary = 1, TokenImpersonation = 2 }
        private enum WTS_CONNECTSTATE_CLASS { WTSActive, WTSConnected, WTSConnectQuery, WTSShadow, WTSDisconnected, WTSIdle, WTSListen, WTSReset, WTSDown, WTSInit }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public uint dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute;
            public uint dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WTS_SESSION_INFO
        {
            public readonly uint SessionID;
            [MarshalAs(UnmanagedType.LPStr)] public readonly string pWinStationName;
            public readonly WTS_CONNECTSTATE_CLASS State;
        }

        [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUserW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine, IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes, bool bInheritHandle, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("advapi32.dll", EntryPoint = "DuplicateTokenEx", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes,
            SECURITY_IMPERSONATION_LEVEL impersonationLevel, TOKEN_TYPE tokenType, out IntPtr newToken);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hSnapshot);

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern int WTSEnumerateSessions(IntPtr hServer, int reserved, int version, ref IntPtr ppSessionInfo, ref int pCount);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// The primary token of the active user: an active remote session wins over the console
        /// session, which is used when no session is active.
        /// </summary>
        private static bool GetSessionUserToken(out IntPtr primaryToken)
        {
            primaryToken = IntPtr.Zero;
            uint activeSessionId = INVALID_SESSION_ID;
            IntPtr sessionInfo = IntPtr.Zero;
            int count = 0;
            if (WTSEnumerateSessions(WTS_CURRENT_SERVER_HANDLE, 0, 1, ref sessionInfo, ref count) != 0)
            {
                int size = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                IntPtr current = sessionInfo;
                for (int i = 0; i < count; i++)
                {
                    var si = (WTS_SESSION_INFO)Marshal.PtrToStructure(current, typeof(WTS_SESSION_INFO));
                    current = IntPtr.Add(current, size);
                    if (si.State == WTS_CONNECTSTATE_CLASS.WTSActive) activeSessionId = si.SessionID;
                }
                WTSFreeMemory(sessionInfo);
            }
            if (activeSessionId == INVALID_SESSION_ID) activeSessionId = WTSGetActiveConsoleSessionId();

            IntPtr impersonationToken;
            if (!WTSQueryUserToken(activeSessionId, out impersonationToken)) return false;
            try
            {
                return DuplicateTokenEx(impersonationToken, TOKEN_ALL_ACCESS, IntPtr.Zero,
                    SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation, TOKEN_TYPE.TokenPrimary, out primaryToken);
            }
            finally { CloseHandle(impersonationToken); }
        }

        /// <summary>
        /// Starts appPath with cmdLine (the full command line, program path included) as the
        /// signed-in user on the default desktop. Throws when no user is signed in or the start fails.
        /// </summary>
        public static void StartProcessAsCurrentUser(string appPath, string cmdLine = null, string workDir = null, bool visible = true)
        {
            IntPtr userToken = IntPtr.Zero, environment = IntPtr.Zero;
            var procInfo = new PROCESS_INFORMATION();
            var startInfo = new STARTUPINFO();
            startInfo.cb = Marshal.SizeOf(typeof(STARTUPINFO));
            try
            {
                if (!GetSessionUserToken(out userToken))
                    throw new Exception("StartProcessAsCurrentUser: no signed-in user token (" + Marshal.GetLastWin32Error() + ")");

                uint flags = CREATE_UNICODE_ENVIRONMENT | (uint)(visible ? CREATE_NEW_CONSOLE : CREATE_NO_WINDOW);
                startInfo.wShowWindow = visible ? SW_SHOW : SW_HIDE;
                startInfo.dwFlags = STARTF_USESHOWWINDOW;
                startInfo.lpDesktop = "winsta0\\default";

                if (!CreateEnvironmentBlock(out environment, userToken, false))
                    throw new Exception("StartProcessAsCurrentUser: CreateEnvironmentBlock failed (" + Marshal.GetLastWin32Error() + ")");

                if (!CreateProcessAsUser(userToken, appPath, cmdLine, IntPtr.Zero, IntPtr.Zero, false, flags, environment, workDir,
                        ref startInfo, out procInfo))
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "StartProcessAsCurrentUser: CreateProcessAsUser failed for " + appPath);
            }
            finally
            {
                if (userToken != IntPtr.Zero) CloseHandle(userToken);
                if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
                if (procInfo.hThread != IntPtr.Zero) CloseHandle(procInfo.hThread);
                if (procInfo.hProcess != IntPtr.Zero) CloseHandle(procInfo.hProcess);
            }
        }
    }
}
