/*
 * Gathers the evidence of program use once (the usage recorder's log, the Prefetch folder and
 * UserAssist) and answers for a program, an executable or a folder of them, when it was last used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Services.Bloatware;

namespace Services.Usage
{
    public class LastUsedSources
    {
        /// <summary>Below this many watched days, never seeing a program in the log proves nothing.</summary>
        public const int LearningDays = 14;

        private readonly Dictionary<string, DateTime> _prefetch;
        private readonly Dictionary<string, DateTime> _userAssist = new Dictionary<string, DateTime>();

        public UsageLog Log { get; }

        internal LastUsedSources(UsageLog log, Dictionary<string, DateTime> prefetch, IEnumerable<KeyValuePair<string, DateTime>> userAssist)
        {
            Log = log ?? new UsageLog();
            _prefetch = prefetch ?? new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in userAssist ?? Enumerable.Empty<KeyValuePair<string, DateTime>>())
            {
                var key = LastUsedRules.NormalizePath(entry.Key);
                DateTime seen;
                if (key != null && (!_userAssist.TryGetValue(key, out seen) || entry.Value > seen)) _userAssist[key] = entry.Value;
            }
        }

        public static LastUsedSources Load()
        {
            return new LastUsedSources(UsageLog.Read(UsageLog.DefaultPath), ReadPrefetch(), BloatwareService.ReadUserAssist());
        }

        /// <summary>Prefetch files are named "APP.EXE-HASH.pf"; the newest write of each is its last launch.</summary>
        internal static Dictionary<string, DateTime> ReadPrefetch(string folder = null)
        {
            var result = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            try
            {
                folder = folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Prefetch");
                if (!Directory.Exists(folder)) return result;
                foreach (var file in new DirectoryInfo(folder).GetFiles("*.pf"))
                {
                    int dash = file.Name.LastIndexOf('-');
                    if (dash <= 0) continue;
                    var exe = file.Name.Substring(0, dash);
                    DateTime seen;
                    if (!result.TryGetValue(exe, out seen) || file.LastWriteTime > seen) result[exe] = file.LastWriteTime;
                }
            }
            catch (Exception) { }
            return result;
        }

        /// <summary>The evidence for an executable, or for every executable in a folder.</summary>
        public LastUsedInputs For(string path, bool autostart, bool userOnly)
        {
            var inputs = new LastUsedInputs { Autostart = autostart, UserOnly = userOnly };
            var key = LastUsedRules.NormalizePath(path);
            if (key == null) return inputs;
            bool isExe = key.EndsWith(".exe");
            Func<string, bool> matches = k => k == key || (!isExe && LastUsedRules.IsUnder(k, key));
            inputs.LogLast = Latest(Log.LastUsed.Where(e => matches(e.Key)).Select(e => e.Value));
            inputs.RunningLast = Latest(Log.LastRunning.Where(e => matches(e.Key)).Select(e => e.Value));
            inputs.UserAssistLast = Latest(_userAssist.Where(e => matches(e.Key)).Select(e => e.Value));
            var names = isExe ? new[] { Path.GetFileName(key) } : ExeNamesIn(path);
            DateTime seen;
            inputs.PrefetchLast = Latest(names.Where(n => _prefetch.TryGetValue(n, out seen)).Select(n => _prefetch[n]));
            return inputs;
        }

        /// <summary>The newest evidence over several executables of one program.</summary>
        public LastUsedInputs ForAny(IEnumerable<string> paths, bool autostart, bool userOnly)
        {
            var all = (paths ?? Enumerable.Empty<string>()).Select(p => For(p, autostart, userOnly)).ToList();
            return new LastUsedInputs
            {
                Autostart = autostart,
                UserOnly = userOnly,
                LogLast = Latest(all.Select(i => i.LogLast)),
                RunningLast = Latest(all.Select(i => i.RunningLast)),
                UserAssistLast = Latest(all.Select(i => i.UserAssistLast)),
                PrefetchLast = Latest(all.Select(i => i.PrefetchLast)),
            };
        }

        /// <summary>
        /// The newest evidence that counts wins. Sightings of a running program do not count for an
        /// autostart program, and only the user's own actions count when asked so. With no
        /// evidence, a log that watched long enough answers "not used in N days"; otherwise the
        /// answer is unknown.
        /// </summary>
        public LastUsedResult Decide(LastUsedInputs inputs)
        {
            var evidence = new List<Tuple<DateTime?, string>>
            {
                Tuple.Create(inputs.LogLast, "log"),
                Tuple.Create(inputs.UserAssistLast, "userassist"),
            };
            if (!inputs.UserOnly)
            {
                evidence.Add(Tuple.Create(inputs.PrefetchLast, "prefetch"));
                if (!inputs.Autostart) evidence.Add(Tuple.Create(inputs.RunningLast, "running"));
            }
            var best = evidence.Where(e => e.Item1.HasValue).OrderByDescending(e => e.Item1.Value).FirstOrDefault();
            if (best != null)
                return new LastUsedResult { Known = true, When = best.Item1, Source = best.Item2, Label = LastUsedRules.Ago(best.Item1, DateTime.Now) };
            if (Log.WatchedDays >= LearningDays)
                return new LastUsedResult { Known = true, Source = "none", Label = Localization.Loc.P("Usage.NotInDays", (int)(DateTime.Now.Date - Log.FirstDay.Value).TotalDays) };
            return new LastUsedResult { Known = false, Source = "none" };
        }

        private static IEnumerable<string> ExeNamesIn(string folder)
        {
            try { return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.exe").Select(Path.GetFileName).ToArray() : new string[0]; }
            catch (Exception) { return new string[0]; }
        }

        private static DateTime? Latest(IEnumerable<DateTime> times)
        {
            return Latest(times.Select(t => (DateTime?)t));
        }

        private static DateTime? Latest(IEnumerable<DateTime?> times)
        {
            DateTime? latest = null;
            foreach (var t in times)
                if (t.HasValue && (!latest.HasValue || t.Value > latest.Value)) latest = t;
            return latest;
        }
    }
}
