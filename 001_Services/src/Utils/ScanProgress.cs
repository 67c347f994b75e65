/*
 * The scanning screen's percentage: each visible step weighs what it took last time, a finished step
 * counts whole and a running one by its elapsed time against that (junk by the files it has seen
 * against last time's count), never quite reaching its end while it runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Services.Utils
{
    public class ScanProgress
    {
        private const double DefaultSeconds = 10;
        private const double RunningCap = 0.95;
        private readonly Dictionary<string, double> _expected;
        private readonly long _junkFiles;

        public class Row
        {
            public string Key { get; set; }
            /// <summary>"done", "skipped", "active" or "pending".</summary>
            public string State { get; set; }
            public double Elapsed { get; set; }
            /// <summary>A step's own measure of how far it got, when it has one.</summary>
            public double? Fraction { get; set; }
            public double? Weight { get; set; }
        }

        /// <param name="expected">Seconds each step took last time, by key; null for none known.</param>
        /// <param name="junkFiles">Files the junk walk saw last time; 0 when unknown.</param>
        public ScanProgress(Dictionary<string, double> expected, long junkFiles)
        {
            _expected = expected ?? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            _junkFiles = junkFiles;
        }

        /// <summary>Reads each step's last duration from the steps CSV; an unreadable file gives none.</summary>
        public static ScanProgress LoadLast(string csvPath)
        {
            var expected = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            long junkFiles = 0;
            try
            {
                if (csvPath != null && File.Exists(csvPath))
                {
                    foreach (var line in File.ReadLines(csvPath))
                    {
                        var f = line.Split(',');
                        double seconds;
                        long files;
                        if (f.Length < 5 || !double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
                            continue;
                        expected[f[1]] = seconds;
                        if (f[1] == "junk" && long.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out files))
                            junkFiles = files;
                    }
                }
            }
            catch (Exception)
            {
            }
            return new ScanProgress(expected, junkFiles);
        }

        public double Expected(string key)
        {
            double seconds;
            return key != null && _expected.TryGetValue(key, out seconds) && seconds > 0.5 ? seconds : DefaultSeconds;
        }

        /// <summary>How far the junk walk is against last time's file count; null when unknown.</summary>
        public double? JunkFraction(long filesSeen)
        {
            if (_junkFiles <= 0)
                return null;
            return Math.Min(RunningCap, (double)filesSeen / _junkFiles);
        }

        public double Percent(List<Row> rows)
        {
            double total = 0, done = 0;
            foreach (var r in rows)
            {
                double weight = (r.Weight ?? 1) * Expected(r.Key);
                total += weight;
                if (r.State == "done" || r.State == "skipped")
                    done += weight;
                else if (r.State == "active")
                    done += weight * Math.Min(RunningCap, r.Fraction ?? r.Elapsed / Expected(r.Key));
            }
            return total <= 0 ? 0 : 100 * done / total;
        }
    }
}
