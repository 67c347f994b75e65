/*
 * Finds the program that started another one: the parent process id as Windows records it
 * (NtQueryInformationProcess), or as /proc shows it where the code runs under Mono elsewhere, and
 * the blocker alert's "Started by" line built from it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Services.Blocker;
using Services.Localization;

namespace Services.Utils
{
    public static class ParentProcess
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_BASIC_INFORMATION
        {
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass,
            ref PROCESS_BASIC_INFORMATION processInformation, int processInformationLength, out int returnLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inheritHandle, int processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>The id of the process that started pid; null when it cannot be read.</summary>
        public static int? ParentId(int pid)
        {
            if (pid <= 0) return null;
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    // /proc/<pid>/stat: "pid (name) state ppid ...", the name may hold spaces.
                    var stat = File.ReadAllText("/proc/" + pid + "/stat");
                    var parts = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                    return int.TryParse(parts[1], out int ppid) && ppid > 0 ? ppid : (int?)null;
                }
                var handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
                if (handle == IntPtr.Zero) return null;
                try
                {
                    var info = new PROCESS_BASIC_INFORMATION();
                    if (NtQueryInformationProcess(handle, 0, ref info, Marshal.SizeOf(info), out _) != 0) return null;
                    var id = info.InheritedFromUniqueProcessId.ToInt32();
                    return id > 0 ? id : (int?)null;
                }
                finally { CloseHandle(handle); }
            }
            catch (Exception) { return null; }
        }

        /// <summary>The file name of the parent of pid, or its process name when the file cannot be read; null when it is gone.</summary>
        public static string ParentName(int pid)
        {
            var ppid = ParentId(pid);
            if (!ppid.HasValue) return null;
            try
            {
                using (var p = Process.GetProcessById(ppid.Value))
                {
                    try { return Path.GetFileName(p.MainModule.FileName); }
                    catch (Exception) { return p.ProcessName; }
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>"Started by X" for the program the alert is about; null when its parent is not known.</summary>
        public static string StartedByText(BlockerAlertRequest request)
        {
            if (request == null) return null;
            var name = ParentName(request.Pid);
            return string.IsNullOrEmpty(name) ? null : Loc.F("Alerts.Blocker.StartedBy", name);
        }
    }
}
