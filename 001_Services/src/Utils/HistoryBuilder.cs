/*
 * Builds the history screen from the activity log: totals per kind for this month and all time,
 * the four tiles (scans, junk cleaned, blocked, allowed), and the timeline, in which the category
 * lines and detections of one clean are gathered under that clean's entry.
 */
using Services.Localization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Services.Utils
{
    public static class HistoryBuilder
    {
        /// <summary>Entries logged this close to a clean belong to that clean.</summary>
        private static readonly TimeSpan SameRun = TimeSpan.FromMinutes(2);

        private static readonly string[][] TotalKinds =
        {
            new[] { "scan", "Options.History.Total.Scans" },
            new[] { "cleaned", "Options.History.Total.Cleaned" },
            new[] { "spyware-removed", "Options.History.Total.SpywareRemoved" },
            new[] { "blocked", "Options.History.Total.Blocked" },
            new[] { "allowed", "Options.History.Total.Allowed" },
            new[] { "spam-removed", "Options.History.Total.SpamRemoved" },
        };

        /// <summary>The log's entries; path null reads the app's own log.</summary>
        public static List<ActivityLog.Entry> ReadAll(string path)
        {
            return ActivityLog.ReadAll(path);
        }

        public static HistoryData Build(List<ActivityLog.Entry> entries)
        {
            var data = new HistoryData();
            var all = (entries ?? new List<ActivityLog.Entry>()).OrderBy(e => e.WhenUtc).ToList();
            data.Counts = all.Select(e => new HistoryCount { Kind = e.Kind, WhenUtc = e.WhenUtc, Count = e.Count, Bytes = e.Bytes }).ToList();

            var events = new List<HistoryEvent>();
            var cleans = all.Where(e => e.Kind == "clean-run")
                .Select(e => new HistoryEvent { Kind = "clean", WhenUtc = e.WhenUtc, Title = Loc.T("Options.History.Event.Clean"), RunId = e.Detail }).ToList();
            events.AddRange(cleans);
            foreach (var e in all)
            {
                switch (e.Kind)
                {
                    case "clean-run":
                        break;
                    case "scan":
                        events.Add(new HistoryEvent { Kind = "scan", WhenUtc = e.WhenUtc, ScanType = e.Detail ?? "Manual", Title = Loc.T("Options.History.Event.Scan"),
                            Summary = Loc.P("Options.History.Event.Scans", e.Count) });
                        break;
                    case "blocked":
                    case "allowed":
                        events.Add(new HistoryEvent { Kind = "protection", WhenUtc = e.WhenUtc,
                            Title = Loc.T(e.Kind == "blocked" ? "Options.History.Event.Blocked" : "Options.History.Event.Allowed"),
                            Summary = e.Items != null && e.Items.Count > 0 ? string.Join(", ", e.Items) : null,
                            Detections = e.Detections ?? new List<Reputation.DetectionRef>() });
                        break;
                    default:
                        // the lines a clean logs around its own entry belong to the nearest clean
                        var clean = cleans.Where(c => (c.WhenUtc - e.WhenUtc).Duration() <= SameRun)
                            .OrderBy(c => (c.WhenUtc - e.WhenUtc).Duration()).FirstOrDefault();
                        if (clean == null) break;
                        if (e.Kind == "cleaned")
                        {
                            if (e.Bytes > 0) clean.Size = Bytes(e.Bytes);
                        }
                        else if (e.Kind.StartsWith("cat:"))
                        {
                            if (e.Count > 0)
                                clean.Categories.Add(new HistoryCategory { Label = e.Kind.Substring(4), Cleaned = e.Count, Found = e.Count,
                                    Items = e.Items ?? new List<string>(), Detections = e.Detections ?? new List<Reputation.DetectionRef>() });
                        }
                        else if (e.Detections != null)
                            clean.Detections.AddRange(e.Detections);
                        break;
                }
            }
            foreach (var c in events.Where(x => x.Kind == "clean"))
            {
                c.Summary = Loc.P("Options.History.Event.ItemsCleaned", c.Categories.Sum(x => x.Cleaned));
            }
            data.Events = Timeline(events);
            return data;
        }

        /// <summary>Newest first; null gives an empty list.</summary>
        public static List<HistoryEvent> Timeline(List<HistoryEvent> events)
        {
            return (events ?? new List<HistoryEvent>()).OrderByDescending(e => e.WhenUtc).ToList();
        }

        /// <summary>
        /// Keeps the events of one kind ("all" keeps every kind) whose title, summary, category
        /// or item contains the query, in the order given.
        /// </summary>
        public static List<HistoryEvent> Filter(List<HistoryEvent> events, string query, string filter)
        {
            var q = (query ?? "").Trim();
            return (events ?? new List<HistoryEvent>()).Where(e =>
                (string.IsNullOrEmpty(filter) || filter == "all" || string.Equals(e.Kind, filter, StringComparison.OrdinalIgnoreCase))
                && (q.Length == 0 || Has(e.Title, q) || Has(e.Summary, q)
                    || e.Categories.Any(c => Has(c.Label, q) || c.Items.Any(i => Has(i, q)))
                    || e.Detections.Any(d => Has(d.Name, q) || Has(d.Path, q)))).ToList();
        }

        private static bool Has(string text, string q) => text != null && text.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;

        public static bool Expands(HistoryEvent e)
        {
            return e != null && (e.Categories.Count > 0 || e.Detections.Count > 0);
        }

        private static bool InMonth(HistoryCount c, DateTime nowLocal)
        {
            var l = c.WhenUtc.ToLocalTime();
            return l.Year == nowLocal.Year && l.Month == nowLocal.Month;
        }

        private static long Value(HistoryCount c, bool bytes) => bytes ? c.Bytes : c.Count;

        /// <summary>Scans, junk bytes cleaned, programs blocked and allowed, for this month or all time.</summary>
        public static long[] Tiles(List<HistoryCount> counts, DateTime nowLocal, bool allTime)
        {
            var use = (counts ?? new List<HistoryCount>()).Where(c => allTime || InMonth(c, nowLocal)).ToList();
            return new[]
            {
                use.Where(c => c.Kind == "scan").Sum(c => c.Count),
                use.Where(c => c.Kind == "cleaned").Sum(c => c.Bytes),
                use.Where(c => c.Kind == "blocked").Sum(c => c.Count),
                use.Where(c => c.Kind == "allowed").Sum(c => c.Count),
            };
        }

        /// <summary>One row per kind that ever counted anything: the fixed kinds first, then each category.</summary>
        public static List<HistoryTotalRow> Totals(List<HistoryCount> counts, DateTime nowLocal)
        {
            var rows = new List<HistoryTotalRow>();
            if (counts == null) return rows;
            foreach (var k in TotalKinds)
            {
                bool bytes = k[0] == "cleaned";
                var of = counts.Where(c => c.Kind == k[0]).ToList();
                var row = new HistoryTotalRow { Label = Loc.T(k[1]), IsBytes = bytes, AllTime = of.Sum(c => Value(c, bytes)),
                    Month = of.Where(c => InMonth(c, nowLocal)).Sum(c => Value(c, bytes)) };
                if (row.AllTime > 0) rows.Add(row);
            }
            foreach (var g in counts.Where(c => c.Kind != null && c.Kind.StartsWith("cat:")).GroupBy(c => c.Kind.Substring(4)).OrderBy(g => g.Key))
            {
                var row = new HistoryTotalRow { Label = g.Key, AllTime = g.Sum(c => c.Count), Month = g.Where(c => InMonth(c, nowLocal)).Sum(c => c.Count) };
                if (row.AllTime > 0) rows.Add(row);
            }
            return rows;
        }

        /// <summary>A byte count in the largest unit that keeps it at 1 or more: 1536 gives "1.5 KB".</summary>
        public static string Bytes(long bytes)
        {
            return Loc.Bytes(bytes);
        }
    }
}
