/*
 * Watches the scan's categories: each runs in a CategoryScope with its own time budget, and the
 * watchdog records how each ended (completed, cut off, abandoned), the items it skipped and why,
 * so the results screen can say honestly what was not fully checked.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Services.Utils
{
    public static class ScanWatchdog
    {
        private static readonly AsyncLocal<CategoryScope> CurrentScope = new AsyncLocal<CategoryScope>();
        private static readonly ConcurrentDictionary<string, CategoryOutcome> Outcomes = new ConcurrentDictionary<string, CategoryOutcome>(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, List<ScanSkip>> Skips = new ConcurrentDictionary<string, List<ScanSkip>>(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, bool> Abandoned = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<CategoryScope, bool> Open = new ConcurrentDictionary<CategoryScope, bool>();
        private static readonly List<CategoryScope> GivenUp = new List<CategoryScope>();

        /// <summary>The time budgets of the scan categories.</summary>
        public class LimitTable
        {
            private readonly Dictionary<string, ScanLimit> _limits = new Dictionary<string, ScanLimit>(StringComparer.OrdinalIgnoreCase)
            {
                { "junk", Seconds(90, 300) },
                { "cookies", Seconds(30, 120) },
                { "registry", Seconds(60, 240) },
                { "appjunk", Seconds(60, 240) },
                { "software", Seconds(60, 180) },
                { "spyware", Seconds(180, 900) },
                { "spywaredrives", Seconds(900, 3600) },
                { "wua", Seconds(60, 120) }
            };

            public static readonly ScanLimit Fallback = Seconds(60, 180);

            public ScanLimit For(string key)
            {
                ScanLimit limit;
                return key != null && _limits.TryGetValue(key, out limit) ? limit : Fallback;
            }

            /// <summary>The hard limit of a category.</summary>
            public TimeSpan this[string key] => For(key).Hard;

            private static ScanLimit Seconds(int soft, int hard)
            {
                return new ScanLimit(TimeSpan.FromSeconds(soft), TimeSpan.FromSeconds(hard));
            }
        }

        public static LimitTable Limits { get; } = new LimitTable();

        /// <summary>How the running scan was started ("AI/foreground", "Automatic", ...).</summary>
        public static string Mode { get; private set; } = "";

        /// <summary>The category the calling code runs in, or null outside one.</summary>
        public static CategoryScope Current => CurrentScope.Value;

        /// <summary>True when a category the watchdog gave up on is still running.</summary>
        public static bool Wedged
        {
            get { lock (GivenUp) return GivenUp.Any(s => s.Stalled); }
        }

        /// <summary>Starts a scan's record; the previous scan's outcomes and skips are dropped.</summary>
        public static void BeginScan(string mode)
        {
            Mode = mode ?? "";
            Outcomes.Clear();
            Skips.Clear();
            Abandoned.Clear();
            lock (GivenUp) GivenUp.RemoveAll(s => !s.Stalled);
            ScanTiming.Reset();
        }

        /// <summary>Ends the scan: categories still open are recorded as unfinished.</summary>
        public static void EndScan()
        {
            foreach (var scope in Open.Keys.ToList())
            {
                if (scope.Key != null)
                    Outcomes[scope.Key] = CategoryOutcome.Unfinished;
                bool ignored;
                Open.TryRemove(scope, out ignored);
            }
        }

        /// <summary>Opens a watched category; disposing the scope records how it ended.</summary>
        public static CategoryScope Category(string key, CancellationToken outer, ScanLimit limit = null)
        {
            var previous = CurrentScope.Value;
            var scope = new CategoryScope(key, outer, limit ?? Limits.For(key), s => Close(s, previous));
            Open[scope] = true;
            CurrentScope.Value = scope;
            return scope;
        }

        private static void Close(CategoryScope scope, CategoryScope previous)
        {
            bool ignored;
            Open.TryRemove(scope, out ignored);
            if (CurrentScope.Value == scope)
                CurrentScope.Value = previous;
            if (scope.Watch.Abandoned)
            {
                Abandoned[scope.Key] = true;
                lock (GivenUp) GivenUp.Add(scope);
            }
            bool cut = scope.Watch.Abandoned || scope.HitHardLimit || scope.Token.IsCancellationRequested || scope.FailedReason != null;
            Outcomes[scope.Key] = cut ? CategoryOutcome.Unfinished : CategoryOutcome.Completed;
        }

        public static void Record(string key, CategoryOutcome outcome)
        {
            Outcomes[key] = outcome;
        }

        /// <summary>Notes an item a category passed over, with the reason.</summary>
        public static void Skip(string key, string item, string why)
        {
            var list = Skips.GetOrAdd(key, _ => new List<ScanSkip>());
            lock (list) list.Add(new ScanSkip(item, why));
        }

        /// <summary>Takes back the skips of one item (it was checked after all).</summary>
        public static void Unskip(string key, string item)
        {
            List<ScanSkip> list;
            if (Skips.TryGetValue(key, out list))
                lock (list) list.RemoveAll(s => string.Equals(s.Item, item, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Drops a category's record before it runs again.</summary>
        public static void Forget(string key)
        {
            CategoryOutcome o;
            List<ScanSkip> s;
            bool b;
            Outcomes.TryRemove(key, out o);
            Skips.TryRemove(key, out s);
            Abandoned.TryRemove(key, out b);
        }

        public static CategoryOutcome OutcomeOf(string key)
        {
            CategoryOutcome outcome;
            return Outcomes.TryGetValue(key, out outcome) ? outcome : CategoryOutcome.Checked;
        }

        public static CategoryOutcome OutcomeOf(string key, out IReadOnlyList<ScanSkip> skipped)
        {
            List<ScanSkip> list;
            if (Skips.TryGetValue(key, out list))
                lock (list) skipped = list.ToList();
            else
                skipped = new List<ScanSkip>();
            return OutcomeOf(key);
        }

        public static bool WasAbandoned(string key)
        {
            return key != null && Abandoned.ContainsKey(key);
        }

        /// <summary>An item path with the user's profile and name taken out, for reports.</summary>
        public static string Scrub(string item)
        {
            if (string.IsNullOrEmpty(item))
                return item;
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(profile) && item.StartsWith(profile, StringComparison.OrdinalIgnoreCase))
                item = "%USERPROFILE%" + item.Substring(profile.Length);
            var user = Environment.UserName;
            if (!string.IsNullOrEmpty(user) && user.Length > 2)
                item = item.Replace(Path.DirectorySeparatorChar + user + Path.DirectorySeparatorChar, Path.DirectorySeparatorChar + "<user>" + Path.DirectorySeparatorChar);
            return item;
        }
    }
}
