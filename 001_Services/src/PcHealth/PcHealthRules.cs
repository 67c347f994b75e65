/*
 * The rules behind the My PC health screen: each turns readings into a HealthResult, and BuildVerdict
 * sums them up in one sentence. Readings come from PcHealthReader and PerfSampler; the rules themselves
 * read nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Services.Localization;

namespace Services.PcHealth
{
    public class PcHealthRules
    {
        /// <summary>What the reader found out about Windows; Major is 0 when it could not be read.</summary>
        public class OsFacts
        {
            public int Major { get; set; }
            public int Build { get; set; }
            public string EditionId { get; set; }
            /// <summary>Enrolled in extended security updates (Windows 10); null when not known.</summary>
            public bool? EsuEnrolled { get; set; }
            public DateTime EsuEnd { get; set; } = Win10EsuEnd;
        }

        public class Verdict
        {
            public bool AllGood { get; set; }
            public string Bold { get; set; }
            public string Rest { get; set; }
        }

        /// <summary>Windows 10 support ends, and the consumer extended updates a year later.</summary>
        public static readonly DateTime Win10End = new DateTime(2025, 10, 14);
        public static readonly DateTime Win10EsuEnd = new DateTime(2026, 10, 13);
        /// <summary>Windows 11 builds and the day their Home and Pro updates end.</summary>
        static readonly SortedDictionary<int, DateTime> Win11Ends = new SortedDictionary<int, DateTime>
        {
            { 22000, new DateTime(2023, 10, 10) },
            { 22621, new DateTime(2024, 10, 8) },
            { 22631, new DateTime(2025, 11, 11) },
            { 26100, new DateTime(2026, 10, 13) },
        };
        /// <summary>Extended updates this close to their end are shown as running out.</summary>
        static readonly TimeSpan EsuWarning = TimeSpan.FromDays(60);

        /// <summary>Five-minute processor average: 90% and up is bad, 70% and up a warning.</summary>
        public static HealthResult Processor(double? average)
        {
            return Threshold("Processor", average, 70, 90);
        }

        /// <summary>Fifteen-minute memory average: 92% and up is bad, 80% and up a warning.</summary>
        public static HealthResult Memory(double? average)
        {
            return Threshold("Memory", average, 80, 92);
        }

        static HealthResult Threshold(string name, double? value, double warn, double bad)
        {
            var level = !value.HasValue || value < warn ? HealthLevel.Good : value < bad ? HealthLevel.Warn : HealthLevel.Bad;
            return new HealthResult(name, level);
        }

        /// <summary>The system drive: under 5% free is bad, under 10% free a warning.</summary>
        public static HealthResult Storage(long total, long free)
        {
            if (total <= 0) return HealthResult.Unknown("Storage");
            double pct = 100.0 * free / total;
            return new HealthResult("Storage", pct < 5 ? HealthLevel.Bad : pct < 10 ? HealthLevel.Warn : HealthLevel.Good);
        }

        /// <summary>Whether this Windows still gets security updates on the given day.</summary>
        public static HealthResult SecurityUpdates(OsFacts os, DateTime now)
        {
            if (os == null || os.Major == 0) return HealthResult.Unknown("Security");
            if (os.Major >= 11)
            {
                // A build newer than every listed one is current; an older one takes the end of the nearest listed build at or below it.
                var end = Win11Ends.Where(b => b.Key <= os.Build).Select(b => (DateTime?)b.Value).LastOrDefault();
                bool newest = os.Build >= Win11Ends.Keys.Last();
                return new HealthResult("Security", newest || end == null || now.Date < end.Value ? HealthLevel.Healthy : HealthLevel.NeedsCare);
            }
            if (os.Major < 10) return new HealthResult("Security", HealthLevel.NeedsCare);
            bool ltsc = (os.EditionId ?? "").IndexOf("Enterprise", StringComparison.OrdinalIgnoreCase) >= 0 && (os.EditionId ?? "").EndsWith("S", StringComparison.Ordinal);
            if (ltsc || now.Date < Win10End) return new HealthResult("Security", HealthLevel.Healthy);
            if (os.EsuEnrolled != true) return new HealthResult("Security", HealthLevel.NeedsCare);
            return new HealthResult("Security", now.Date >= os.EsuEnd - EsuWarning ? HealthLevel.Outdated : HealthLevel.Healthy);
        }

        /// <summary>Days since the last update: more than 45 needs care; unknown without an update history.</summary>
        public static HealthResult WindowsUpdate(int? daysSince, bool waitingForRestart)
        {
            if (!daysSince.HasValue) return HealthResult.Unknown("Windows Update");
            // Updates that only wait for a restart count as installed once a week has passed without one.
            bool late = daysSince.Value > 45 || (waitingForRestart && daysSince.Value > 7);
            return new HealthResult("Windows Update", late ? HealthLevel.NeedsCare : HealthLevel.Healthy);
        }

        /// <summary>This boot against the usual one: over two minutes, or half as long again and 15 seconds more than usual, needs care.</summary>
        public static HealthResult Startup(double? thisBoot, double? usual)
        {
            if (!thisBoot.HasValue) return HealthResult.Unknown("Startup");
            bool slow = thisBoot.Value > 120 || (usual.HasValue && thisBoot.Value > usual.Value * 1.5 && thisBoot.Value - usual.Value > 15);
            return new HealthResult("Startup", slow ? HealthLevel.NeedsCare : HealthLevel.Healthy);
        }

        /// <summary>Five or more crashes and hangs this week, or two weeks without a restart, need care.</summary>
        public static HealthResult Stability(int appCrashes, int hangs, double daysSinceRestart)
        {
            return new HealthResult("Stability", appCrashes + hangs >= 5 || daysSinceRestart >= 14 ? HealthLevel.NeedsCare : HealthLevel.Healthy);
        }

        /// <summary>The full charge as a share of the design capacity, at most 100.</summary>
        public static double BatteryPercent(long design, long full)
        {
            return Math.Min(100.0, 100.0 * full / design);
        }

        /// <summary>Battery wear: under 50% of its design capacity needs care, under 80% is worn; unknown without capacity data.</summary>
        public static HealthResult Battery(long design, long full)
        {
            if (design <= 0 || full <= 0) return HealthResult.Unknown("Battery");
            double pct = BatteryPercent(design, full);
            return new HealthResult("Battery", pct < 50 ? HealthLevel.NeedsCare : pct < 80 ? HealthLevel.Warn : HealthLevel.Healthy);
        }

        /// <summary>The drives' verdicts ("Good", "Caution", "Bad", or "" when not checked).</summary>
        public static HealthResult Drives(List<string> verdicts)
        {
            if (verdicts == null || !verdicts.Any(v => v.Length > 0)) return HealthResult.Unknown("Drives");
            return new HealthResult("Drives", verdicts.Any(v => v == "Bad" || v == "Caution") ? HealthLevel.NeedsCare : HealthLevel.Healthy);
        }

        public static double? Median(IEnumerable<double> values)
        {
            var sorted = values.OrderBy(v => v).ToList();
            if (sorted.Count == 0) return null;
            int mid = sorted.Count / 2;
            return sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2;
        }

        /// <summary>More memory helps when memory was nearly full on 3 or more of the last 7 days and the PC has 16 GB or less.</summary>
        public static bool NeedsMoreMemory(IEnumerable<DateTime> highDays, DateTime now, long totalBytes)
        {
            if (highDays == null || totalBytes <= 0 || totalBytes > 16L * 1024 * 1024 * 1024) return false;
            return highDays.Select(d => d.Date).Distinct().Count(d => d > now.Date.AddDays(-7) && d <= now.Date) >= 3;
        }

        /// <summary>The programs using the most memory (name, bytes, copies), largest first, as one line.</summary>
        public static string TopMemory(IEnumerable<Tuple<string, long, long>> apps, int count)
        {
            return string.Join(", ", apps.OrderByDescending(a => a.Item2).Take(count)
                .Select(a => a.Item3 > 1 ? Loc.F("Tuneup.MyPc.Mem.TopItemCopies", a.Item1, Loc.Bytes(a.Item2), a.Item3) : Loc.F("Tuneup.MyPc.Mem.TopItem", a.Item1, Loc.Bytes(a.Item2))));
        }

        public static Verdict BuildVerdict(List<HealthResult> results)
        {
            int flagged = results.Count(r => r != null && r.Flagged);
            if (flagged == 0)
                return new Verdict { AllGood = true, Bold = Loc.T("Tuneup.MyPc.Verdict.GoodBold"), Rest = Loc.T("Tuneup.MyPc.Verdict.GoodRest") };
            var names = results.Where(r => r != null && r.Flagged).Select(r => r.Name);
            return new Verdict { AllGood = false, Bold = Loc.P("Tuneup.MyPc.Verdict.AttentionBold", flagged), Rest = Loc.F("Tuneup.MyPc.Verdict.AttentionRest", string.Join(", ", names)) };
        }
    }
}
