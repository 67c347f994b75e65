/*
 * The fix of the Program issues findings: stops unused programs from starting with Windows, or
 * closes the extra copies of running programs. Each item ends as fixed (with how many it
 * counted), not fixed (with why), or gone (no longer there to fix); problems are lines for the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Services.BackgroundApps;
using Services.Localization;
using Services.Rescue;
using Services.ScanCategories;

namespace Services
{
    public class ProgramIssueCleaner
    {
        public class Outcome
        {
            /// <summary>Name and how many it counted (copies closed, or 1 for a startup entry).</summary>
            public List<KeyValuePair<string, long>> Fixed { get; } = new List<KeyValuePair<string, long>>();
            /// <summary>Name and why it was not fixed.</summary>
            public List<KeyValuePair<string, string>> NotFixed { get; } = new List<KeyValuePair<string, string>>();
            public List<string> Gone { get; } = new List<string>();
            public List<string> Problems { get; } = new List<string>();
        }

        public RescueCenter Rescue { get; set; }
        /// <summary>Turns one startup entry off; null when no startup service could be had.</summary>
        public Action<StartupCandidate> DisableAtStartup { get; set; }
        /// <summary>Lists the running programs, measured, for matching the copies to close.</summary>
        public Func<List<BackgroundApp>> ListApps { get; set; }
        /// <summary>Closes a program's extra copies and gives how many were closed.</summary>
        public Func<BackgroundApp, int> CloseExtras { get; set; }

        public Outcome TurnOffAtStartup(IEnumerable<StartupCandidate> items)
        {
            var outcome = new Outcome();
            foreach (var c in items)
            {
                if (c == null) continue;
                var name = c.Name ?? c.ExePath;
                if (DisableAtStartup == null)
                {
                    outcome.NotFixed.Add(new KeyValuePair<string, string>(name, Loc.T("Scan.Programs.Startup.NotAvailable")));
                    continue;
                }
                try
                {
                    DisableAtStartup(c);
                    outcome.Fixed.Add(new KeyValuePair<string, long>(name, 1));
                    try
                    {
                        var t = Rescue?.Begin("startup", Loc.F("Scan.Programs.Startup.RescueTitle", name));
                        if (t != null)
                        {
                            t.Note(c.ExePath, Loc.F("Scan.Programs.Startup.RescueNote", name));
                            t.Commit();
                        }
                    }
                    catch (Exception) { }
                }
                catch (Exception e)
                {
                    var message = (e is AggregateException ae ? ae.InnerException ?? e : e).Message;
                    outcome.NotFixed.Add(new KeyValuePair<string, string>(name, message));
                    outcome.Problems.Add(name + ": " + message);
                }
            }
            return outcome;
        }

        /// <summary>Closes the extra copies of the programs at these paths, matched against a fresh list.</summary>
        public Outcome CloseExtraCopies(IEnumerable<string> exePaths)
        {
            var outcome = new Outcome();
            List<BackgroundApp> apps;
            try { apps = ListApps?.Invoke() ?? new List<BackgroundApp>(); }
            catch (Exception e)
            {
                outcome.Problems.Add("listing programs: " + e.Message);
                apps = new List<BackgroundApp>();
            }
            foreach (var path in exePaths.Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var app = apps.FirstOrDefault(a => string.Equals(a.ExePath, path, StringComparison.OrdinalIgnoreCase));
                // Closed since the scan, or down to the copies in use.
                if (app == null || ExtraCopiesRules.Extra(app) == 0)
                {
                    outcome.Gone.Add(app?.Name ?? System.IO.Path.GetFileNameWithoutExtension(path));
                    continue;
                }
                int closed = 0;
                try { closed = CloseExtras?.Invoke(app) ?? 0; }
                catch (Exception e) { outcome.Problems.Add(app.Name + ": " + e.Message); }
                if (closed > 0) outcome.Fixed.Add(new KeyValuePair<string, long>(app.Name, closed));
                else outcome.NotFixed.Add(new KeyValuePair<string, string>(app.Name, Loc.T("Scan.Complete.Why.LeftRunning")));
            }
            return outcome;
        }
    }
}
