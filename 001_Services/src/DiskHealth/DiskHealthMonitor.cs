/*
 * Keeps watch over the drives between visits: each check's verdicts, its time and whether the
 * user wants to be warned are kept in DiskHealth.json in the per-user data folder. A check reports
 * the drives whose verdict got worse than the one kept (a drive not seen before counts from Good;
 * unreadable drives are never "worse"); a drive that has just turned Bad is reported as
 * NowFailing. The daily check is the same check, made by the background monitor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Services.Definitions;

namespace Services.DiskHealth
{
    public class DiskHealthMonitor
    {
        /// <summary>What is kept between checks.</summary>
        public class State
        {
            public DateTime LastCheckUtc { get; set; }
            public bool Warn { get; set; } = true;
            public Dictionary<string, DiskVerdict> Verdicts { get; set; } = new Dictionary<string, DiskVerdict>();
        }

        private static readonly object Gate = new object();
        private readonly string _file;
        private readonly Func<List<DiskReport>> _check;

        public DiskHealthMonitor()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.APP_DATA_FOLDER, "DiskHealth.json"), DiskHealthService.Check)
        {
        }

        public DiskHealthMonitor(string file, Func<List<DiskReport>> check)
        {
            _file = file;
            _check = check;
        }

        public State Load()
        {
            lock (Gate)
            {
                if (!File.Exists(_file)) return new State();
                return JsonConvert.DeserializeObject<State>(File.ReadAllText(_file)) ?? new State();
            }
        }

        public bool WarnOn
        {
            get { return Load().Warn; }
            set { Update(s => s.Warn = value); }
        }

        /// <summary>The time of the last check, or null when there has been none.</summary>
        public DateTime? LastCheckUtc()
        {
            var last = Load().LastCheckUtc;
            return last == default(DateTime) ? (DateTime?)null : last;
        }

        /// <summary>Checks every drive now and keeps the verdicts; warnings are the drives that got worse.</summary>
        public List<DiskReport> CheckNow(out List<DiskReport> warnings)
        {
            var reports = _check() ?? new List<DiskReport>();
            var worse = new List<DiskReport>();
            Update(s =>
            {
                foreach (var r in reports.Where(r => r.Verdict != DiskVerdict.Unreadable && r.Name != null))
                {
                    DiskVerdict before;
                    if (!s.Verdicts.TryGetValue(r.Name, out before)) before = DiskVerdict.Good;
                    if (Rank(r.Verdict) > Rank(before))
                        worse.Add(r.Verdict == DiskVerdict.Bad && Rank(before) < Rank(DiskVerdict.Bad)
                            ? new DiskReport { Name = r.Name, Description = r.Description, Line = r.Line, Reading = r.Reading, Verdict = DiskVerdict.NowFailing }
                            : r);
                    s.Verdicts[r.Name] = r.Verdict;
                }
                s.LastCheckUtc = DateTime.UtcNow;
            });
            warnings = worse;
            return reports;
        }

        public List<DiskReport> DailyCheck()
        {
            List<DiskReport> worse;
            CheckNow(out worse);
            return worse;
        }

        private static int Rank(DiskVerdict v)
        {
            switch (v)
            {
                case DiskVerdict.Caution: return 1;
                case DiskVerdict.Warning: return 2;
                case DiskVerdict.Bad: return 3;
                case DiskVerdict.NowFailing: return 4;
                default: return 0;
            }
        }

        private void Update(Action<State> change)
        {
            lock (Gate)
            {
                var state = Load();
                change(state);
                Directory.CreateDirectory(Path.GetDirectoryName(_file));
                File.WriteAllText(_file, JsonConvert.SerializeObject(state, Formatting.Indented));
            }
        }
    }
}
