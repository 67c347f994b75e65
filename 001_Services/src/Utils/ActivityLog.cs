/*
 * The running record of what the app did for the user (scans, cleans, removals, blocks), one JSON
 * line per entry in the per-user data folder; the history screen and the Pro month line are built
 * from it. Also keeps the two one-time asks shown after a clean: the note and the review request.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Services.Definitions;
using Services.Localization;
using Services.Reputation;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Services.Utils
{
    public static class ActivityLog
    {
        private static readonly object Gate = new object();
        private const string CarlsNoteValue = "CarlsNoteDone";
        private const string ReviewValue = "ReviewAskDone";

        public static string ReviewUrl => Constants.FENNOLIN_URL + "review/";

        /// <summary>The HKCU key the one-time asks are kept under.</summary>
        public static string FlagsKey { get; set; } = Constants.REGISTRY_MAIN_KEY;

        /// <summary>The log file; settable so a caller can keep its own.</summary>
        public static string FilePath { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.APP_DATA_FOLDER, "activity.log");

        public class Entry
        {
            public DateTime WhenUtc { get; set; }
            public string Kind { get; set; }
            public long Count { get; set; }
            public long Bytes { get; set; }
            public List<string> Items { get; set; }
            public List<DetectionRef> Detections { get; set; }
            /// <summary>The run id of a clean, the scan type of a scan.</summary>
            public string Detail { get; set; }
        }

        /// <summary>
        /// Records count of kind now. The optional arguments are the bytes involved, then what the
        /// entry was about: detections, item names, or a detail (run id, scan type).
        /// </summary>
        public static void Add(string kind, long count, params object[] args)
        {
            var e = new Entry { WhenUtc = DateTime.UtcNow, Kind = kind, Count = count };
            if (args != null && args.Length > 0 && args[0] != null)
                e.Bytes = Convert.ToInt64(args[0]);
            object about = args != null && args.Length > 1 ? args[1] : null;
            if (about is string s) e.Detail = s;
            else if (about is IEnumerable<DetectionRef> d) e.Detections = d.ToList();
            else if (about is IEnumerable list) e.Items = list.Cast<object>().Select(o => o?.ToString()).ToList();
            Append(e);
        }

        public static void Append(Entry e)
        {
            var line = JsonConvert.SerializeObject(e, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.AppendAllText(FilePath, line + Environment.NewLine);
            }
        }

        /// <summary>Every readable entry, oldest first; a broken line is skipped.</summary>
        public static List<Entry> ReadAll(string path = null)
        {
            var file = path ?? FilePath;
            var list = new List<Entry>();
            string[] lines;
            lock (Gate)
            {
                if (!File.Exists(file)) return list;
                lines = File.ReadAllLines(file);
            }
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    var e = JsonConvert.DeserializeObject<Entry>(line);
                    if (e?.Kind != null) list.Add(e);
                }
                catch (JsonException) { }
            }
            return list;
        }

        /// <summary>The Pro summary of this month, e.g. "This month: 4 scans, 1.2 GB cleaned, 2 threats blocked"; null with nothing to tell.</summary>
        public static string MonthLine()
        {
            var now = DateTime.Now;
            var month = ReadAll().Where(e => e.WhenUtc.ToLocalTime().Year == now.Year && e.WhenUtc.ToLocalTime().Month == now.Month).ToList();
            var parts = new List<string>();
            long scans = month.Where(e => e.Kind == "scan").Sum(e => e.Count);
            long bytes = month.Where(e => e.Kind == "cleaned").Sum(e => e.Bytes);
            long blocked = month.Where(e => e.Kind == "blocked").Sum(e => e.Count);
            long removed = month.Where(e => e.Kind == "spyware-removed").Sum(e => e.Count);
            if (scans > 0) parts.Add(Loc.P("Home.ProSummary.Scans", scans));
            if (bytes > 0) parts.Add(Loc.F("Home.ProSummary.Cleaned", HistoryBuilder.Bytes(bytes)));
            if (removed > 0) parts.Add(Loc.P("Home.ProSummary.Removed", removed));
            if (blocked > 0) parts.Add(Loc.F("Home.ProSummary.Blocked", Loc.N(blocked)));
            return parts.Count == 0 ? null : Loc.F("Home.ProSummary.Month", string.Join(", ", parts));
        }

        public static bool CarlsNoteDone() => ReadFlag(CarlsNoteValue);
        public static void MarkCarlsNoteDone() => WriteFlag(CarlsNoteValue);
        public static void MarkReviewDone() => WriteFlag(ReviewValue);

        /// <summary>Asked once, after the third clean at the earliest and a week after the first one.</summary>
        public static bool ShouldAskForReview()
        {
            if (ReadFlag(ReviewValue)) return false;
            var runs = ReadAll().Where(e => e.Kind == "clean-run").ToList();
            return runs.Count >= 3 && DateTime.UtcNow - runs[0].WhenUtc >= TimeSpan.FromDays(7);
        }

        private static bool ReadFlag(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(FlagsKey, false))
                return Convert.ToInt32(key?.GetValue(name) ?? 0) == 1;
        }

        private static void WriteFlag(string name)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(FlagsKey))
                key.SetValue(name, 1, RegistryValueKind.DWord);
        }
    }
}
