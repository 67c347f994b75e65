/*
 * The status line under each card of the Tune-up screen (disk health, Windows Repair, duplicates,
 * programs, bloatware, My PC), and the small records two of them need: when Windows Repair last ran
 * and how much room the last duplicate search found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Services.DiskHealth;
using Services.Localization;
using Services.Settings;

namespace Services.Utils
{
    public static class TuneupStatus
    {
        private const string RepairLastValue = "TuneupRepairLastUtc";
        private const string DuplicatesBytesValue = "TuneupDuplicatesBytes";
        private const string DuplicatesWhenValue = "TuneupDuplicatesUtc";

        public class DuplicatesRecord
        {
            public long Bytes { get; set; }
            public DateTime WhenUtc { get; set; }
        }

        /// <summary>
        /// A failing or bad drive warns first, then one to watch; all good is good. No readable
        /// drive gives no line.
        /// </summary>
        public static string Disk(IEnumerable<DiskVerdict> verdicts, out bool warn)
        {
            var list = (verdicts ?? Enumerable.Empty<DiskVerdict>()).ToList();
            warn = false;
            if (list.Any(v => v == DiskVerdict.Bad || v == DiskVerdict.NowFailing))
            {
                warn = true;
                return Loc.T("Tuneup.Status.DiskBad");
            }
            if (list.Any(v => v == DiskVerdict.Warning || v == DiskVerdict.Caution))
            {
                warn = true;
                return Loc.T("Tuneup.Status.DiskCaution");
            }
            return list.Any(v => v == DiskVerdict.Good) ? Loc.T("Tuneup.Status.DiskGood") : null;
        }

        public static DateTime? RepairLastUtc()
        {
            long ticks = ProductKey.ToLong(ProductKey.Read(RepairLastValue), 0);
            return ticks > 0 ? new DateTime(ticks, DateTimeKind.Utc) : (DateTime?)null;
        }

        public static void MarkRepair(DateTime utc)
        {
            ProductKey.Write(RepairLastValue, utc.ToUniversalTime().Ticks.ToString());
        }

        /// <summary>"Never run", "Last run today", "Last run yesterday" or "Last run N days ago".</summary>
        public static string Repair(DateTime? lastUtc, DateTime nowUtc)
        {
            if (!lastUtc.HasValue)
                return Loc.T("Tuneup.Status.RepairNever");
            int days = (int)(nowUtc.ToLocalTime().Date - lastUtc.Value.ToLocalTime().Date).TotalDays;
            if (days <= 0)
                return Loc.T("Tuneup.Status.RepairToday");
            if (days == 1)
                return Loc.T("Tuneup.Status.RepairYesterday");
            return Loc.P("Tuneup.Status.RepairDays", days);
        }

        public static void MarkDuplicates(long bytes)
        {
            ProductKey.Write(DuplicatesBytesValue, bytes.ToString());
            ProductKey.Write(DuplicatesWhenValue, DateTime.UtcNow.Ticks.ToString());
        }

        /// <summary>The last duplicate search's result, or null when none was recorded.</summary>
        public static DuplicatesRecord DuplicatesLast()
        {
            long when = ProductKey.ToLong(ProductKey.Read(DuplicatesWhenValue), 0);
            if (when <= 0)
                return null;
            return new DuplicatesRecord
            {
                Bytes = ProductKey.ToLong(ProductKey.Read(DuplicatesBytesValue), 0),
                WhenUtc = new DateTime(when, DateTimeKind.Utc)
            };
        }

        /// <summary>No search yet gives no line; otherwise the room the extra copies take.</summary>
        public static string Duplicates(DuplicatesRecord last, Func<long, string> format)
        {
            if (last == null)
                return null;
            return last.Bytes > 0 ? Loc.F("Tuneup.Status.DupBytes", format(last.Bytes)) : Loc.T("Tuneup.Status.DupNone");
        }

        public static string Programs(int count)
        {
            return Loc.P("Tuneup.Status.Programs", count);
        }

        /// <summary>Not counted yet gives no line; none found is good.</summary>
        public static string Bloatware(int? count, out bool good)
        {
            good = count == 0;
            if (!count.HasValue)
                return null;
            return count.Value == 0 ? Loc.T("Tuneup.Status.BloatNone") : Loc.P("Tuneup.Status.Bloat", count.Value);
        }

        /// <summary>Not evaluated yet gives no line; no alerts is good, any alert warns.</summary>
        public static string MyPc(int? alerts, ref SecureStatus.Tone tone)
        {
            if (!alerts.HasValue)
            {
                tone = SecureStatus.Tone.Neutral;
                return null;
            }
            if (alerts.Value <= 0)
            {
                tone = SecureStatus.Tone.Good;
                return Loc.T("Tuneup.Status.MyPcOk");
            }
            tone = SecureStatus.Tone.Warn;
            return Loc.P("Tuneup.Status.MyPcAlerts", alerts.Value);
        }
    }
}
