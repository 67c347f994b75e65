/*
 * Times the scan's steps: when each started and how long it took with how much it found. Each
 * finished step is appended to a per-user CSV, which the next scan's progress bar reads for the
 * expected durations; Mark writes a line to the timing log.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using Services.Definitions;

namespace Services.Utils
{
    public static class ScanTiming
    {
        private static readonly ConcurrentDictionary<string, DateTime> Running = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private static readonly object FileGate = new object();
        private static DateTime? _firstStartUtc;
        private static DateTime? _lastEndUtc;

        /// <summary>Files the file walks have looked at in this scan (updated with Interlocked).</summary>
        public static long FilesSeen;

        private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.APP_DATA_FOLDER);

        /// <summary>The CSV of finished steps: UTC time, key, seconds, count, files seen.</summary>
        public static string StepsCsv => Path.Combine(Folder, "scan-steps.csv");

        public static string LogPath => Path.Combine(Folder, "logs", "scan-timing.log");

        /// <summary>Starts a new scan's clock.</summary>
        public static void Reset()
        {
            Running.Clear();
            _firstStartUtc = null;
            _lastEndUtc = null;
            System.Threading.Interlocked.Exchange(ref FilesSeen, 0);
        }

        public static void Started(string key)
        {
            var now = DateTime.UtcNow;
            Running[key] = now;
            if (!_firstStartUtc.HasValue)
                _firstStartUtc = now;
        }

        /// <summary>
        /// Records a finished step (and any steps that ran inside it, given in also) with its time and
        /// how much it found; a count below 0 means the step produced no list.
        /// </summary>
        public static void Add(string key, TimeSpan took, int count, string[] also = null)
        {
            _lastEndUtc = DateTime.UtcNow;
            var keys = new[] { key }.Concat(also ?? new string[0]).ToList();
            DateTime ignored;
            foreach (var k in keys)
                Running.TryRemove(k, out ignored);
            long files = System.Threading.Interlocked.Read(ref FilesSeen);
            var lines = keys.Select(k => string.Join(",", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture), k,
                took.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture), count.ToString(CultureInfo.InvariantCulture),
                files.ToString(CultureInfo.InvariantCulture)));
            lock (FileGate)
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllLines(StepsCsv, lines);
            }
            Mark(key + " done in " + Math.Round(took.TotalSeconds, 1) + " s, " + count + " found");
        }

        /// <summary>Seconds since a running step started; null when it is not running.</summary>
        public static double? RunningSeconds(string key)
        {
            DateTime started;
            if (key == null || !Running.TryGetValue(key, out started))
                return null;
            return (DateTime.UtcNow - started).TotalSeconds;
        }

        /// <summary>From the first step's start to the last step's end; null before both.</summary>
        public static double? ScanSeconds()
        {
            if (!_firstStartUtc.HasValue || !_lastEndUtc.HasValue)
                return null;
            return Math.Max(0, (_lastEndUtc.Value - _firstStartUtc.Value).TotalSeconds);
        }

        /// <summary>A line in the timing log; a failed write is ignored.</summary>
        public static void Mark(string text)
        {
            try
            {
                lock (FileGate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                    File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + text + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
