/*
 * Lists the programs running on the computer, one row per executable with all its processes:
 * how many copies run on their own, which copies are leftovers, the memory they take, whether they
 * are asleep, and whether they are Windows, security, driver or DraleRel parts that are never
 * slept or closed. Closes the leftover copies of a program on request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Services.Definitions;
using Services.Localization;
using Services.Usage;

namespace Services.BackgroundApps
{
    public class BackgroundAppsService
    {
        static readonly string[] Browsers = { "chrome", "msedge", "firefox", "opera", "brave", "vivaldi", "iexplore", "waterfox", "yandex" };
        static readonly string[] Security = { "msmpeng", "nissrv", "securityhealthservice", "securityhealthsystray", "mpdefendercoreservice", "smartscreen", "avp", "avgui", "avastui", "avastsvc", "ekrn", "egui", "bdagent", "mcshield", "ccsvchst", "norton" };
        static readonly string[] Drivers = { "rtkaudueservice64", "rtkauduservice64", "nvdisplay.container", "nvcontainer", "igfxem", "igfxcuiservice", "amdrsserv", "radeonsoftware", "wacomhost", "synaptics", "etdctrl" };

        /// <summary>The programs running now, without the Windows, security and driver processes unless asked for.</summary>
        public List<BackgroundApp> List(bool includeProtected = false)
        {
            return Collect(includeProtected, false);
        }

        /// <summary>As List, with memory measured as each process's private bytes.</summary>
        public List<BackgroundApp> ListMeasured(bool includeProtected)
        {
            return Collect(includeProtected, true);
        }

        /// <summary>Closes the leftover copies of a program and gives how many were closed.</summary>
        public int CloseExtras(BackgroundApp app)
        {
            if (app == null || app.NeverTouch != null || app.IsBrowser) return 0;
            var parents = ParentPids();
            int closed = 0;
            foreach (var pid in app.LeftoverPids)
            {
                try
                {
                    // A copy's child processes go with it.
                    foreach (var child in parents.Where(p => p.Value == pid).Select(p => p.Key).ToList())
                        using (var c = Process.GetProcessById(child)) c.Kill();
                    using (var p = Process.GetProcessById(pid)) p.Kill();
                    closed++;
                }
                catch (Exception) { }
            }
            return closed;
        }

        private List<BackgroundApp> Collect(bool includeProtected, bool measured)
        {
            var parents = ParentPids();
            var byExe = new Dictionary<string, List<Process>>(StringComparer.OrdinalIgnoreCase);
            int self = Process.GetCurrentProcess().Id;
            foreach (var p in Process.GetProcesses())
            {
                string exe = null;
                try { if (p.Id != self && p.Id > 4) exe = p.MainModule?.FileName; }
                catch (Exception) { }
                if (string.IsNullOrEmpty(exe)) { p.Dispose(); continue; }
                List<Process> list;
                if (!byExe.TryGetValue(exe, out list)) byExe[exe] = list = new List<Process>();
                list.Add(p);
            }

            var apps = new List<BackgroundApp>();
            foreach (var entry in byExe)
            {
                var app = Build(entry.Key, entry.Value, parents, measured);
                foreach (var p in entry.Value) p.Dispose();
                if (includeProtected || app.NeverTouch == null) apps.Add(app);
            }
            return apps.OrderByDescending(a => a.MemoryMB).ToList();
        }

        internal static BackgroundApp Build(string exe, List<Process> processes, Dictionary<int, int> parents, bool measured)
        {
            var pids = new HashSet<int>(processes.Select(p => p.Id));
            int parent;
            // A copy is a process whose parent is not another process of the same program.
            var copies = processes.Where(p => !parents.TryGetValue(p.Id, out parent) || !pids.Contains(parent)).ToList();
            var windowed = copies.Where(HasWindow).ToList();
            var leftovers = windowed.Count > 0 ? copies.Except(windowed).ToList() : copies.Skip(1).ToList();
            long bytes = 0;
            DateTime? since = null;
            bool sleeping = processes.Count > 0;
            foreach (var p in processes)
            {
                try { bytes += measured ? p.PrivateMemorySize64 : p.WorkingSet64; } catch (Exception) { }
                try { var start = p.StartTime; if (!since.HasValue || start < since.Value) since = start; } catch (Exception) { }
                sleeping &= IsSuspended(p);
            }
            var app = new BackgroundApp
            {
                Name = DisplayName(exe),
                ExePath = exe,
                Pids = processes.Select(p => p.Id).ToList(),
                Instances = copies.Count,
                Leftovers = leftovers.Count,
                LeftoverPids = leftovers.Select(p => p.Id).ToList(),
                MemoryMB = bytes / (1024 * 1024),
                RunningSince = since,
                Sleeping = sleeping,
                IsBrowser = Browsers.Contains(Stem(exe)),
                NeverTouch = NeverTouchReason(exe),
            };
            app.Status = Loc.T(app.Sleeping ? "Optimize.BgApps.Status.Sleeping" : "Optimize.BgApps.Status.Running");
            return app;
        }

        /// <summary>Why a program must be left alone: DraleRel's own, security, driver helper, or part of Windows.</summary>
        internal static string NeverTouchReason(string exe)
        {
            var name = Stem(exe);
            if (name.StartsWith(Constants.FennoLinAppName.ToLowerInvariant())) return "dralerel";
            if (Security.Any(s => name.StartsWith(s))) return "security";
            var path = LastUsedRules.NormalizePath(exe) ?? "";
            if (Drivers.Contains(name) || path.Contains("\\driverstore\\")) return "driver";
            var windows = LastUsedRules.NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            if (!string.IsNullOrEmpty(windows) && path.StartsWith(windows + "\\")) return "windows";
            return null;
        }

        /// <summary>The exe's lower-case name without folder or extension, whichever separator the path uses.</summary>
        private static string Stem(string exe)
        {
            var name = exe.Substring(Math.Max(exe.LastIndexOf('\\'), exe.LastIndexOf('/')) + 1).ToLowerInvariant();
            return name.EndsWith(".exe") ? name.Substring(0, name.Length - 4) : name;
        }

        private static string DisplayName(string exe)
        {
            try
            {
                var info = FileVersionInfo.GetVersionInfo(exe);
                var name = !string.IsNullOrWhiteSpace(info.FileDescription) ? info.FileDescription : info.ProductName;
                if (!string.IsNullOrWhiteSpace(name)) return name.Trim();
            }
            catch (Exception) { }
            return Path.GetFileNameWithoutExtension(exe);
        }

        private static bool HasWindow(Process p)
        {
            try { return p.MainWindowHandle != IntPtr.Zero; }
            catch (Exception) { return false; }
        }

        /// <summary>Asleep when every thread is suspended.</summary>
        private static bool IsSuspended(Process p)
        {
            try
            {
                var threads = p.Threads.Cast<ProcessThread>().ToList();
                return threads.Count > 0 && threads.All(t => t.ThreadState == System.Diagnostics.ThreadState.Wait && t.WaitReason == ThreadWaitReason.Suspended);
            }
            catch (Exception) { return false; }
        }

        #region Parent processes

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct PROCESSENTRY32
        {
            public uint dwSize;
            public uint cntUsage;
            public uint th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID;
            public uint cntThreads;
            public uint th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
        }

        const uint TH32CS_SNAPPROCESS = 0x2;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool Process32FirstW(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool Process32NextW(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        /// <summary>Each process's parent, by process id; empty where the snapshot is not available.</summary>
        internal static Dictionary<int, int> ParentPids()
        {
            var parents = new Dictionary<int, int>();
            try
            {
                var snapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
                if (snapshot == IntPtr.Zero || snapshot == new IntPtr(-1)) return parents;
                try
                {
                    var entry = new PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32)) };
                    for (bool ok = Process32FirstW(snapshot, ref entry); ok; ok = Process32NextW(snapshot, ref entry))
                        parents[(int)entry.th32ProcessID] = (int)entry.th32ParentProcessID;
                }
                finally { CloseHandle(snapshot); }
            }
            catch (Exception) { }
            return parents;
        }

        #endregion
    }
}
