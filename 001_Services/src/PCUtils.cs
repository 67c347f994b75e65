/*
 * Facts about this PC the screens show (Windows edition, processor, graphics, memory, disk size),
 * the places the spyware scan and the drive shredder offer, and whether the user is busy with a
 * full-screen program or presentation, so popups wait.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using Services.Models.Antispyware;

namespace Services
{
    public static class PCUtils
    {
        const double GB = 1024.0 * 1024 * 1024;

        public static string GetOperatingSystem()
        {
            var os = First("SELECT Caption, OSArchitecture FROM Win32_OperatingSystem");
            if (os == null) return Environment.OSVersion.VersionString;
            return (os["Caption"] + " " + os["OSArchitecture"]).Trim();
        }

        public static string GetGrapficProcessorName()
        {
            var gpu = First("SELECT Name FROM Win32_VideoController");
            return gpu?["Name"]?.ToString() ?? "";
        }

        public static string GetProcessorName()
        {
            var cpu = First("SELECT Name FROM Win32_Processor");
            return cpu?["Name"]?.ToString().Trim() ?? "";
        }

        /// <summary>The processor's top clock, e.g. "3.60 GHz".</summary>
        public static string GetProcessorSpeed()
        {
            var cpu = First("SELECT MaxClockSpeed FROM Win32_Processor");
            if (cpu == null) return "";
            return (Convert.ToDouble(cpu["MaxClockSpeed"], CultureInfo.InvariantCulture) / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + " GHz";
        }

        /// <summary>The installed memory, e.g. "16 GB"; detailed adds how much is free, e.g. "16 GB (9.2 GB free)".</summary>
        public static string GetRam(bool detailed)
        {
            var os = First("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem");
            if (os == null) return "";
            double total = Convert.ToDouble(os["TotalVisibleMemorySize"], CultureInfo.InvariantCulture) * 1024 / GB;
            var text = Math.Round(total).ToString(CultureInfo.InvariantCulture) + " GB";
            if (!detailed) return text;
            double free = Convert.ToDouble(os["FreePhysicalMemory"], CultureInfo.InvariantCulture) * 1024 / GB;
            return text + " (" + free.ToString("0.0", CultureInfo.InvariantCulture) + " GB free)";
        }

        /// <summary>The size of all fixed drives together, e.g. "931 GB".</summary>
        public static string GetTotalHDDSize()
        {
            long total = FixedDrives().Sum(d => d.TotalSize);
            return Math.Round(total / GB).ToString(CultureInfo.InvariantCulture) + " GB";
        }

        /// <summary>The places the spyware scan offers: the program folders, the user's folders, then each fixed drive.</summary>
        public static List<SpywareOptionInfo> GetSpywareOptionViewModels()
        {
            var options = new List<SpywareOptionInfo>();
            var programs = new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }
                .Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (programs.Length > 0)
                options.Add(new SpywareOptionInfo { DisplayName = "Program Files", Paths = programs, Drive = Path.GetPathRoot(programs[0]), RegistrySettingsKey = "IsProgramFilesEnabled" });
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(profile))
                options.Add(new SpywareOptionInfo { DisplayName = "User Folders", Paths = new[] { profile }, Drive = Path.GetPathRoot(profile), RegistrySettingsKey = "IsUserFoldersEnabled" });
            foreach (var d in FixedDrives())
                options.Add(DriveOption(d, "IsDrive" + d.Name.Substring(0, 1).ToUpperInvariant() + "Enabled"));
            return options;
        }

        /// <summary>The fixed and removable drives that are ready, as drive options with their sizes.</summary>
        public static List<SpywareOptionInfo> GetDrivesForShredding()
        {
            return DriveInfo.GetDrives()
                .Where(d => (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable) && Ready(d))
                .Select(d => DriveOption(d, "IsShredDrive" + d.Name.Substring(0, 1).ToUpperInvariant() + "Enabled")).ToList();
        }

        /// <summary>A program fills the screen: a game, a video or a presentation.</summary>
        public static bool IsFullScreenAppRunning()
        {
            int state;
            if (SHQueryUserNotificationState(out state) == 0 && (state == QunsRunningD3DFullScreen || state == QunsPresentationMode))
                return true;
            var fg = GetForegroundWindow();
            if (fg == IntPtr.Zero || fg == GetDesktopWindow() || fg == GetShellWindow()) return false;
            RECT win;
            if (!GetWindowRect(fg, out win)) return false;
            var mi = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
            if (!GetMonitorInfo(MonitorFromWindow(fg, 2), ref mi)) return false;
            return win.Left <= mi.rcMonitor.Left && win.Top <= mi.rcMonitor.Top && win.Right >= mi.rcMonitor.Right && win.Bottom >= mi.rcMonitor.Bottom;
        }

        /// <summary>The user should not be interrupted now; reason says why.</summary>
        public static bool IsUserBusyForPopups(out string reason)
        {
            reason = null;
            int state;
            if (SHQueryUserNotificationState(out state) == 0)
            {
                switch (state)
                {
                    case QunsNotPresent: reason = "screen locked or away"; return true;
                    case QunsBusy: reason = "full-screen program"; return true;
                    case QunsRunningD3DFullScreen: reason = "full-screen game"; return true;
                    case QunsPresentationMode: reason = "presentation"; return true;
                    case QunsQuietTime: reason = "first hour after sign-in"; return true;
                }
            }
            if (IsFullScreenAppRunning()) { reason = "full-screen program"; return true; }
            return false;
        }

        private static SpywareOptionInfo DriveOption(DriveInfo d, string key)
        {
            var label = string.IsNullOrEmpty(d.VolumeLabel) ? "Local Disk" : d.VolumeLabel;
            return new SpywareOptionInfo
            {
                DisplayName = label + " (" + d.Name.TrimEnd('\\', '/') + ")",
                Drive = d.Name,
                Paths = new[] { d.RootDirectory.FullName },
                IsDriveOption = true,
                RegistrySettingsKey = key,
                FreeSpaceInBytes = d.TotalFreeSpace,
                TotalSpaceInBytes = d.TotalSize,
            };
        }

        private static IEnumerable<DriveInfo> FixedDrives()
        {
            return DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && Ready(d));
        }

        private static bool Ready(DriveInfo d)
        {
            try { return d.IsReady && d.TotalSize > 0; }
            catch (Exception) { return false; }
        }

        // The first object the WMI query returns; null where WMI cannot be asked.
        private static ManagementBaseObject First(string query)
        {
            try
            {
                using (var s = new ManagementObjectSearcher(query))
                    foreach (var o in s.Get()) return o;
            }
            catch (Exception) { }
            return null;
        }

        const int QunsNotPresent = 1, QunsBusy = 2, QunsRunningD3DFullScreen = 3, QunsPresentationMode = 4, QunsQuietTime = 6;

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        private struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public int dwFlags; }

        [DllImport("shell32.dll")]
        private static extern int SHQueryUserNotificationState(out int state);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern IntPtr GetDesktopWindow();

        [DllImport("user32.dll")]
        private static extern IntPtr GetShellWindow();

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hWnd, int flags);

        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
    }
}
