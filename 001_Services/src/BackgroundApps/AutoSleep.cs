/*
 * Auto-Sleep: puts background programs to sleep (suspends them) once they have used no processor
 * time for IdleTicks checks in a row. Programs with a window, browsers, the ones that must never be
 * touched and the ones on the modes' keep list are left alone. In a dry run every decision only goes
 * to Decided. When Pro or the switch goes off, every program it put to sleep is woken.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Services.Modes;

namespace Services.BackgroundApps
{
    public class AutoSleep
    {
        /// <summary>Checks in a row without processor use before a program is put to sleep.</summary>
        public const int IdleTicks = 3;

        private readonly Func<List<BackgroundApp>> _list;
        private readonly Dictionary<string, Tuple<TimeSpan, int>> _idle = new Dictionary<string, Tuple<TimeSpan, int>>(StringComparer.OrdinalIgnoreCase);
        private readonly List<int> _slept = new List<int>();

        /// <param name="list">The running programs; null for BackgroundAppsService's list.</param>
        public AutoSleep(Func<List<BackgroundApp>> list)
        {
            _list = list ?? (() => new BackgroundAppsService().List());
        }

        public bool DryRun { get; set; }

        /// <summary>Each decision: the program, what was done ("sleep", "wake") and why.</summary>
        public Action<BackgroundApp, string, string> Decided { get; set; }

        /// <summary>The programs this instance put to sleep, by process id.</summary>
        public List<int> Slept => _slept.ToList();

        /// <summary>One check while Auto-Sleep holds; with Pro or the switch off, wakes what it put to sleep.</summary>
        public void Run(bool pro, bool on)
        {
            if (!pro || !on)
            {
                WakeAll();
                return;
            }
            Tick();
        }

        public void Tick()
        {
            List<string> keep;
            try { keep = new ModesService().LoadOptions().KeepRunning; }
            catch (Exception) { keep = new List<string>(); }
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var app in _list())
            {
                if (app == null || string.IsNullOrEmpty(app.ExePath)) continue;
                seen.Add(app.ExePath);
                if (app.Sleeping || app.IsBrowser || app.NeverTouch != null || TouchRules.OnKeepList(keep, app.ExePath) || app.Pids.Any(ModesService.HasWindow))
                {
                    _idle.Remove(app.ExePath);
                    continue;
                }
                var cpu = CpuOf(app.Pids);
                Tuple<TimeSpan, int> before;
                int idle = _idle.TryGetValue(app.ExePath, out before) && cpu - before.Item1 < TimeSpan.FromMilliseconds(20) ? before.Item2 + 1 : 0;
                if (idle < IdleTicks)
                {
                    _idle[app.ExePath] = Tuple.Create(cpu, idle);
                    continue;
                }
                _idle.Remove(app.ExePath);
                var reason = "no processor use for " + IdleTicks + " checks";
                if (!DryRun)
                {
                    var done = app.Pids.Where(ModesService.Suspend).ToList();
                    if (done.Count == 0) continue;
                    _slept.AddRange(done);
                }
                Decided?.Invoke(app, "sleep", reason);
            }
            foreach (var gone in _idle.Keys.Where(k => !seen.Contains(k)).ToList()) _idle.Remove(gone);
        }

        private void WakeAll()
        {
            foreach (var pid in _slept) ModesService.Resume(pid);
            _slept.Clear();
            _idle.Clear();
        }

        private static TimeSpan CpuOf(IEnumerable<int> pids)
        {
            var total = TimeSpan.Zero;
            foreach (var pid in pids)
            {
                try { using (var p = Process.GetProcessById(pid)) total += p.TotalProcessorTime; }
                catch (Exception) { }
            }
            return total;
        }
    }
}
