/*
 * Remembers how far each start of the main program got, in a small state file: the stages it
 * passed, whether its window was shown and whether it exited cleanly. A start that ended with
 * neither is reported on the next start and counted; after SafeModeAfter such starts in a row the
 * program comes up in safe mode (SafeModeFlag) until RepairDone. The watchdog reports a start
 * that shows no window within WatchdogAfter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Services.Definitions;
using Services.Utils;

namespace Services.Startup
{
    public static class StartupGuard
    {
        /// <summary>Crashed starts in a row that put the next start into safe mode.</summary>
        public const int SafeModeAfter = 2;

        /// <summary>A start without a window after this long is reported by the watchdog.</summary>
        public static readonly TimeSpan WatchdogAfter = TimeSpan.FromSeconds(90);

        private static readonly object Sync = new object();
        private static readonly List<string> _stages = new List<string>();
        private static List<string> _crashStages = new List<string>();
        private static string _version = "?";
        private static DateTime _started = DateTime.UtcNow;
        private static bool _begun, _cleanExit, _repaired;
        private static Timer _watchdog;

        /// <summary>Where the trace of the current start is written; lines are key=value.</summary>
        public static string StateFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.APP_DATA_FOLDER, "startup-state.txt"); }
        }

        /// <summary>Receives the guard's log lines; null writes nothing.</summary>
        public static Action<string> Log { get; set; }

        public static bool WindowWasShown { get; private set; }

        /// <summary>Crashed starts in a row before this one.</summary>
        public static int PreviousCrashedStarts { get; private set; }

        /// <summary>The last stage each of those starts reached, oldest first.</summary>
        public static List<string> CrashStages { get { lock (Sync) return _crashStages.ToList(); } }

        public static bool SafeMode { get; private set; }

        /// <summary>True when the safe-mode file check set damaged data files aside to be made anew.</summary>
        public static bool FilesRebuilt { get; private set; }

        public static void Begin(string version)
        {
            lock (Sync)
            {
                _version = version ?? "?";
                _started = DateTime.UtcNow;
                _stages.Clear();
                WindowWasShown = false;
                _cleanExit = false;
                _begun = true;

                var before = ReadState();
                int crashes = ToInt(Value(before, "crashes"));
                var stages = Split(Value(before, "crashstages"));
                bool crashed = before.Count > 0 && Value(before, "window") != "1" && Value(before, "exit") != "clean";
                if (crashed)
                {
                    crashes++;
                    stages.Add(Value(before, "stage") ?? "?");
                }
                PreviousCrashedStarts = crashes;
                _crashStages = stages;

                if (crashed)
                {
                    Write("[Startup] the last start did not finish (version " + (Value(before, "version") ?? "?") + ", stage " + stages.Last() + ")");
                    Send("DraleRel did not finish starting last time",
                         "Stage reached: " + stages.Last() + ". Crashed starts in a row: " + crashes + ".");
                }

                if (crashes >= SafeModeAfter)
                    SafeModeFlag.Set(true);
                SafeMode = SafeModeFlag.IsOn();
                if (SafeMode)
                    Write("[Startup] safe mode, after " + crashes + " crashed starts");
                Save();
            }
        }

        /// <summary>Records how far the start got.</summary>
        public static void Stage(string name)
        {
            lock (Sync)
            {
                _stages.Add(name ?? "");
                Save();
            }
        }

        public static void MarkWindowShown()
        {
            lock (Sync)
            {
                if (WindowWasShown) return;
                WindowWasShown = true;
                _stages.Add("window shown");
                Save();
            }
            try { _watchdog?.Dispose(); } catch (Exception) { }
            StartupTiming.Mark("window shown");
        }

        public static void MarkCleanExit()
        {
            lock (Sync)
            {
                if (!_begun || _cleanExit) return;
                _cleanExit = true;
                Save();
            }
        }

        /// <summary>Reports a start that has not shown its window after WatchdogAfter, once.</summary>
        public static void StartWatchdog()
        {
            lock (Sync)
            {
                if (_watchdog != null) return;
                _watchdog = new Timer(_ =>
                {
                    if (WindowWasShown || _cleanExit) return;
                    string stage;
                    lock (Sync) stage = _stages.LastOrDefault() ?? "?";
                    Write("[Startup] no window after " + (int)WatchdogAfter.TotalSeconds + " s, stage " + stage);
                    Report("DraleRel is slow to start", "No window after " + (int)WatchdogAfter.TotalSeconds + " s. Stage: " + stage + ".");
                }, null, WatchdogAfter, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>Hands the safe-mode file check's result to the crash log.</summary>
        public static void FilesChecked(List<DataFileCheck.Finding> findings)
        {
            lock (Sync)
            {
                FilesRebuilt = findings != null && findings.Any(f => f.Rebuilt);
                _stages.Add(findings == null ? "file check failed" : "file check: " + findings.Count + " finding(s)");
                Save();
            }
            if (findings != null && findings.Count > 0)
                Write("[Startup] safe-mode file check: " + string.Join("; ", findings.Select(f => f.ToString())));
        }

        /// <summary>Leaves safe mode: the flag goes off and the crash count starts again.</summary>
        public static void RepairDone()
        {
            SafeModeFlag.Set(false);
            lock (Sync)
            {
                _repaired = true;
                Save();
            }
        }

        public static void Report(string title, string detail)
        {
            Write("[Startup] " + title + ": " + detail);
            Send(title, detail);
        }

        private static void Send(string title, string detail)
        {
            try
            {
                Telemetry.Event("startup", title, new Dictionary<string, string>
                {
                    { "detail", detail ?? "" }, { "version", _version }, { "stages", string.Join(" > ", _stages) }
                }, "startup:" + title);
            }
            catch (Exception) { }
        }

        private static void Write(string line)
        {
            try { Log?.Invoke(line); } catch (Exception) { }
        }

        private static void Save()
        {
            try
            {
                // A shown window or a repair ends the run of crashed starts.
                bool reset = WindowWasShown || _repaired;
                var lines = new List<string>
                {
                    "version=" + _version,
                    "started=" + _started.ToString("o"),
                    "stage=" + (_stages.LastOrDefault() ?? ""),
                    "stages=" + string.Join("|", _stages),
                    "window=" + (WindowWasShown ? "1" : "0"),
                    "exit=" + (_cleanExit ? "clean" : ""),
                    "crashes=" + (reset ? 0 : PreviousCrashedStarts),
                    "crashstages=" + (reset ? "" : string.Join("|", _crashStages))
                };
                Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
                File.WriteAllLines(StateFile, lines);
            }
            catch (Exception) { }
        }

        private static Dictionary<string, string> ReadState()
        {
            var d = new Dictionary<string, string>();
            try
            {
                if (!File.Exists(StateFile)) return d;
                foreach (var line in File.ReadAllLines(StateFile))
                {
                    int i = line.IndexOf('=');
                    if (i > 0) d[line.Substring(0, i)] = line.Substring(i + 1);
                }
            }
            catch (Exception) { }
            return d;
        }

        private static string Value(Dictionary<string, string> d, string key)
        {
            string v;
            return d.TryGetValue(key, out v) && v.Length > 0 ? v : null;
        }

        private static int ToInt(string s)
        {
            int n;
            return int.TryParse(s, out n) && n > 0 ? n : 0;
        }

        private static List<string> Split(string s)
        {
            return s == null ? new List<string>() : s.Split('|').Where(x => x.Length > 0).ToList();
        }
    }
}
