/*
 * The usage recorder's log: one line per sighting, "time<TAB>used|running<TAB>exe path", with the
 * time in UTC as ISO 8601. Read into the last time each program was used (in the foreground) or
 * seen running, the first day recorded and the number of days the recorder watched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Services.Definitions;

namespace Services.Usage
{
    public class UsageLog
    {
        public static string DefaultPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Constants.APP_DATA_FOLDER, "usage.log");

        public DateTime? FirstDay { get; private set; }
        public int WatchedDays { get; private set; }
        /// <summary>Keyed by LastUsedRules.NormalizePath of the exe.</summary>
        public Dictionary<string, DateTime> LastUsed { get; } = new Dictionary<string, DateTime>();
        public Dictionary<string, DateTime> LastRunning { get; } = new Dictionary<string, DateTime>();

        /// <summary>A missing or unreadable log reads as empty; lines that do not parse are skipped.</summary>
        public static UsageLog Read(string path)
        {
            var log = new UsageLog();
            var days = new HashSet<DateTime>();
            IEnumerable<string> lines;
            try { lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0]; }
            catch (Exception) { return log; }
            foreach (var line in lines)
            {
                var parts = line.Split('\t');
                DateTime when;
                if (parts.Length < 3 || !DateTime.TryParse(parts[0], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out when)) continue;
                var key = LastUsedRules.NormalizePath(parts[2]);
                if (key == null) continue;
                when = when.ToLocalTime();
                days.Add(when.Date);
                if (!log.FirstDay.HasValue || when.Date < log.FirstDay.Value) log.FirstDay = when.Date;
                var target = parts[1] == "used" ? log.LastUsed : parts[1] == "running" ? log.LastRunning : null;
                DateTime seen;
                if (target != null && (!target.TryGetValue(key, out seen) || when > seen)) target[key] = when;
            }
            log.WatchedDays = days.Count;
            return log;
        }
    }
}
