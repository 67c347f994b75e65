/*
 * Reads the quiet health signals from Windows: the version and its extended-update enrolment, the
 * last installed update, a pending restart, boot times, crashes and hangs this week, time since the
 * restart, battery capacities, and what blocks the Windows 11 upgrade. Under Mono most throw or
 * find nothing, and the My PC screen decides.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Services.PcHealth
{
    public class PcHealthReader
    {
        public class BatteryFacts
        {
            /// <summary>Capacities in mWh: as designed, and what a full charge holds now.</summary>
            public long Design { get; set; }
            public long Full { get; set; }
        }

        const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        public static PcHealthRules.OsFacts ReadOs()
        {
            var facts = new PcHealthRules.OsFacts();
            using (var k = Registry.LocalMachine.OpenSubKey(CurrentVersionKey))
            {
                if (k == null) return facts;
                int.TryParse(k.GetValue("CurrentBuildNumber") as string, out var build);
                facts.Build = build;
                facts.Major = k.GetValue("CurrentMajorVersionNumber") is int major ? (major == 10 && build >= 22000 ? 11 : major) : 0;
                facts.EditionId = k.GetValue("EditionID") as string;
            }
            if (facts.Major == 10)
            {
                // Windows keeps the consumer extended-update enrolment under the ESU key once the
                // user has gone through the enrolment.
                using (var esu = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Windows\ESU"))
                {
                    var status = esu?.GetValue("ESUEligibilityResult");
                    if (status is int s) facts.EsuEnrolled = s == 3 || s == 5;
                }
            }
            return facts;
        }

        public static DateTime? LastWindowsUpdate()
        {
            using (var s = new ManagementObjectSearcher("SELECT InstalledOn FROM Win32_QuickFixEngineering"))
            {
                DateTime? last = null;
                foreach (ManagementObject o in s.Get())
                    if (DateTime.TryParse(o["InstalledOn"] as string, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) && (last == null || d > last))
                        last = d;
                return last;
            }
        }

        public static bool UpdatesWaitingForRestart()
        {
            using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
                return k != null;
        }

        /// <summary>Boot times in seconds from the diagnostics log, newest first.</summary>
        public static List<KeyValuePair<DateTime, double>> BootTimes()
        {
            var boots = new List<KeyValuePair<DateTime, double>>();
            var query = new EventLogQuery("Microsoft-Windows-Diagnostics-Performance/Operational", PathType.LogName, "*[System[EventID=100]]") { ReverseDirection = true };
            using (var reader = new EventLogReader(query))
            {
                for (EventRecord e = reader.ReadEvent(); e != null && boots.Count < 10; e = reader.ReadEvent())
                    using (e)
                    {
                        // Property 1 is the boot time in milliseconds.
                        if (e.TimeCreated.HasValue && e.Properties.Count > 1)
                            boots.Add(new KeyValuePair<DateTime, double>(e.TimeCreated.Value, Convert.ToDouble(e.Properties[1].Value) / 1000.0));
                    }
            }
            return boots;
        }

        /// <summary>Application crashes (event 1000) and hangs (event 1002) of the last seven days.</summary>
        public static void CrashesThisWeek(out int appCrashes, out int hangs)
        {
            appCrashes = 0;
            hangs = 0;
            string since = DateTime.UtcNow.AddDays(-7).ToString("o");
            var query = new EventLogQuery("Application", PathType.LogName, "*[System[(EventID=1000 or EventID=1002) and TimeCreated[@SystemTime>='" + since + "']]]");
            using (var reader = new EventLogReader(query))
                for (EventRecord e = reader.ReadEvent(); e != null; e = reader.ReadEvent())
                    using (e)
                        if (e.Id == 1000) appCrashes++; else hangs++;
        }

        public static double DaysSinceRestart()
        {
            return TimeSpan.FromMilliseconds(GetTickCount64()).TotalDays;
        }

        /// <summary>The battery's capacities, or null on a PC without one.</summary>
        public static BatteryFacts Battery()
        {
            long design = WmiLong("SELECT DesignedCapacity FROM BatteryStaticData", "DesignedCapacity");
            long full = WmiLong("SELECT FullChargedCapacity FROM BatteryFullChargedCapacity", "FullChargedCapacity");
            if (design <= 0 && full <= 0) return null;
            return new BatteryFacts { Design = design, Full = full };
        }

        /// <summary>Why this PC cannot take Windows 11 (empty when it can), from Windows' own upgrade check; null when the check has not run.</summary>
        public static string Win11Blocker()
        {
            using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\TargetVersionUpgradeExperienceIndicators"))
            {
                if (k == null) return null;
                foreach (var name in k.GetSubKeyNames().OrderByDescending(n => n))
                    using (var v = k.OpenSubKey(name))
                    {
                        var red = v?.GetValue("RedReason") as string;
                        if (red == null) continue;
                        return red == "None" ? "" : red.Replace(" ", ", ");
                    }
            }
            return null;
        }

        static long WmiLong(string query, string property)
        {
            try
            {
                using (var s = new ManagementObjectSearcher(@"root\wmi", query))
                    foreach (ManagementObject o in s.Get())
                        return Convert.ToInt64(o[property]);
            }
            catch (ManagementException) { }
            return 0;
        }

        [DllImport("kernel32.dll")]
        static extern ulong GetTickCount64();
    }
}
