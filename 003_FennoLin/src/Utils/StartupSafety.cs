/*
 * Guards the program's start. Handle decides whether a second launch defers to, waits for, or
 * replaces the copy already running in this session, using FindMainInstance and IsAlertProcess to
 * pick that copy and StartupRules to classify it. BeginStartupTracking opens the crash log and
 * watchdog first. CheckDataFiles reports damaged shipped files and data folders that cannot be
 * written. AfterWindowShown records that the window appeared, runs the slower database check on a
 * worker thread and keeps the window on a visible screen. RestartNormally and RestartAsAdmin start
 * a new copy that carries this process id after RestartedFromArg, and the new copy calls
 * WaitForRestartedParent before going on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using Services.Localization;
using Services.Startup;

namespace FennoLin.Utils
{
    /// <summary>
    /// The startup guards, gathered in one place:
    ///   single instance — a second DraleRel that finds a running one with a window brings it to the front and quits;
    ///                     one that is still starting gets a moment to show its window; a hung one may be closed and replaced.
    ///   data files      — the files that ship with the product are checked at startup, the full database check runs in the
    ///                     background once the window is up.
    ///   watchdog        — started together with the crash log.
    ///   screen          — after the window is up, and again whenever the screens change.
    /// </summary>
    static class StartupSafety
    {
        #region <Second launch>

        /// <summary>
        /// ShowWindow commands: 9 restores a minimized window to its earlier size and place, and 5
        /// shows it as it is.
        /// </summary>
        const int SW_SHOW = 5, SW_RESTORE = 9;

        /// <summary>
        /// The launching process id always follows this flag as the next argument. RestartNormally
        /// and RestartAsAdmin write it, RestartAsAdmin may append more arguments after the id, and
        /// WaitForRestartedParent reads it.
        /// </summary>
        public const string RestartedFromArg = "--restartedfrom";

        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr hWnd);

        /// <summary>
        /// True when this copy should carry on (as returned by <paramref name="takeOver"/>). False when it was handed over to the
        /// existing one, or the user decided not to touch it. <paramref name="delivered"/> is what the caller already knows about
        /// reaching the running copy.
        /// </summary>
        public static bool Handle(bool delivered, Func<bool> takeOver)
        {
            // Any exception while inspecting the other copy lands in the outer catch, which
            // returns false, so this copy quits without calling takeOver.
            try
            {
                var other = FindMainInstance();
                // With no other main copy, the caller's takeOver decides and its result is
                // returned as is.
                if (other == null)
                    return takeOver();

                // This method owns the Process handle returned by FindMainInstance and disposes it
                // on every return path out of this block.
                using (other)
                {
                    // A second look, in case it has changed since it was found.
                    other.Refresh();

                    var window    = other.MainWindowHandle;
                    var hasWindow = window != IntPtr.Zero;
                    // A copy without a window has nothing to test for responsiveness, so it counts
                    // as responding. Whether it is merely still starting is left to StartupRules
                    // and the wait below.
                    var responds  = !hasWindow || other.Responding;
                    TimeSpan age;
                    // StartTime can throw, for example when the process has exited or cannot be
                    // opened; the age then falls back to zero.
                    try { age = DateTime.Now - other.StartTime; } catch (Exception) { age = TimeSpan.Zero; }

                    // The first argument is true because a main copy was found.
                    var verdict = StartupRules.ClassifyOtherInstance(true, delivered, hasWindow, responds, age);

                    if (verdict == StartupRules.OtherInstance.Starting)
                    {
                        // The first copy is still starting — give it a moment to show its window and reclassify.
                        var until = DateTime.UtcNow + StartupRules.StuckStartAfter - age;
                        // The wait ends at StuckStartAfter counted from the other copy's start.
                        // With a limit of 30 s and an age of 12 s it polls for up to 18 s; an age
                        // already past the limit means no polling at all.
                        while (DateTime.UtcNow < until && window == IntPtr.Zero && !other.HasExited)
                        {
                            // Polls every half second. Refresh is needed because Process caches
                            // MainWindowHandle and its other properties after the first read.
                            Thread.Sleep(500);
                            other.Refresh();
                            window = other.MainWindowHandle;
                        }

                        if (other.HasExited)
                            return takeOver();                       // gone by itself — carry on
                        // Still no window after the wait means stuck, which falls through to the
                        // prompt below; a window means it finished starting.
                        verdict = window == IntPtr.Zero ? StartupRules.OtherInstance.Stuck : StartupRules.OtherInstance.Alive;
                    }

                    if (verdict == StartupRules.OtherInstance.Alive)
                    {
                        // A responding instance comes to the front.
                        if (window != IntPtr.Zero)
                        {
                            // A minimized window is restored first, because bringing it to the
                            // foreground alone would leave it minimized.
                            ShowWindow(window, IsIconic(window) ? SW_RESTORE : SW_SHOW);
                            SetForegroundWindow(window);
                        }
                        // Handed over, so this copy quits, even when an Alive verdict came without
                        // a window to show.
                        return false;
                    }

                    // Reached for every verdict other than Alive or Starting. The hung copy is
                    // logged and reported before the user is asked.
                    Log("[Startup] DraleRel is already running but not responding (pid " + other.Id + ", window " + hasWindow + ", age " + (int)age.TotalSeconds + " s)");
                    StartupGuard.Report("DraleRel already running but not responding", "Second start found the first one hung. Window: " + hasWindow + ", age " + (int)age.TotalSeconds + " s.");

                    // Yes is the default button. Any other answer leaves the old copy alone, and
                    // this one quits.
                    var ans = MessageBox.Show(Loc.T("Legacy.Startup.NotResponding"),
                                              "DraleRel", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.Yes, Rtl.MessageBoxOptions);
                    if (ans != MessageBoxResult.Yes)
                        return false;

                    // Kill returns before the process is gone, so the wait gives the old copy up
                    // to 10 s to end before takeOver starts this one.
                    try { other.Kill(); other.WaitForExit(10000); }
                    catch (Exception e2)
                    {
                        // When the kill fails, for instance because access is denied, the user is
                        // told and this copy quits, leaving the old one running.
                        Log("[Startup] couldn't close the hung DraleRel: " + e2.Message);
                        MessageBox.Show(Loc.F("Legacy.Startup.CouldNotClose", e2.Message), "DraleRel", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None, Rtl.MessageBoxOptions);
                        return false;
                    }
                    return takeOver();
                }
            }
            catch (Exception e)
            {
                Log("[Startup] already-running check failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// The oldest other copy of this program in this session that is not a pop-up alert helper (null if there is none).
        /// </summary>
        static Process FindMainInstance()
        {
            // Walks every process with this program's name and keeps one candidate: a different
            // id, the same session and not an alert helper. A later match replaces the kept one
            // only if it started earlier. Every handle that is not kept is disposed here.
            var own = Process.GetCurrentProcess();
            Process first = null;                               // the oldest other copy found so far

            foreach (var p in Process.GetProcessesByName(own.ProcessName))
            {
                var other = false;
                try
                {
                    other = p.Id != own.Id && p.SessionId == own.SessionId && !IsAlertProcess(p.Id);
                    // A start time that cannot be read becomes DateTime.MaxValue through
                    // SafeStart, so such a process never beats one already kept. With equal times,
                    // the copy seen first stays.
                    if (other && first != null && SafeStart(p) >= SafeStart(first))
                        other = false;
                }
                catch (Exception) { }

                // An exception while checking a process, for example one that exits mid-loop,
                // leaves it unselected, and its handle is disposed.
                if (other)
                {
                    // The previously kept copy, which started later, is released before the older
                    // one takes its place.
                    first?.Dispose();
                    first = p;
                }
                else
                {
                    p.Dispose();
                }
            }
            return first;
        }

        /// <summary>
        /// An unreadable start time counts as the latest possible, so that process loses every
        /// comparison in FindMainInstance.
        /// </summary>
        static DateTime SafeStart(Process p) { try { return p.StartTime; } catch (Exception) { return DateTime.MaxValue; } }

        /// <summary>
        /// Whether the process was started as a pop-up alert helper, read from its command line through WMI.
        /// A process that cannot be asked is treated as an ordinary instance.
        /// </summary>
        static bool IsAlertProcess(int pid)
        {
            try
            {
                // WMI is used to read another process's command line. At most one row matches a
                // pid.
                using (var s = new ManagementObjectSearcher(
                    "SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + pid))
                {
                    foreach (ManagementObject o in s.Get())
                        using (o)
                        {
                            var cmd = Convert.ToString(o["CommandLine"]) ?? "";
                            // Either flag, in any letter case and anywhere in the command line,
                            // marks an alert helper. An unreadable command line becomes empty and
                            // matches neither.
                            if (cmd.IndexOf("--blockeralert", StringComparison.OrdinalIgnoreCase) >= 0
                             || cmd.IndexOf("--shieldalert", StringComparison.OrdinalIgnoreCase) >= 0)
                                return true;
                        }
                }
            }
            catch (Exception) { }
            // A failed query or no row returns false, so the process is still considered a
            // possible main copy.
            return false;
        }

        #endregion

        #region <Begin>

        /// <summary>Starts the crash log and the watchdog. Called at the top of OnStartup.</summary>
        public static void BeginStartupTracking()
        {
            try
            {
                var ver = "?";
                // The version stays "?" when the entry assembly or its file version cannot be
                // read, so the crash log still begins.
                try { ver = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).FileVersion; }
                catch (Exception) { }

                StartupGuard.Begin(ver);
                StartupGuard.StartWatchdog();
                // MarkCleanExit runs only when ProcessExit is raised; a process that is killed
                // does not raise it, so its log lacks this mark.
                AppDomain.CurrentDomain.ProcessExit += (s, e) => StartupGuard.MarkCleanExit();
                // Stage names record how far startup got, and "main" is the first one after the
                // watchdog starts.
                StartupGuard.Stage("main");
            }
            catch (Exception) { }
        }

        #endregion

        #region <Data files>

        /// <summary>
        /// Checks the data files that ship with the product and whether the program's data folders can be written to;
        /// problems go into the crash report. In safe mode the full result is handed to the crash log as well.
        /// </summary>
        public static void CheckDataFiles()
        {
            try
            {
                StartupGuard.Stage("checking data files");
                var folder   = AppDomain.CurrentDomain.BaseDirectory;
                // The pass with false runs on every start. The call without it, in safe mode
                // below, is the one whose result is handed to the crash log. Only non-empty
                // findings are reported, joined with "; ".
                var findings = DataFileCheck.RunDefault(folder, false);

                if (findings.Count > 0)
                    StartupGuard.Report("DraleRel found damaged files at startup",
                                         string.Join("; ", findings.Select(f => f.ToString())));

                // Both the per-user and the all-users data folder are probed. Each one that cannot
                // be written is logged and reported separately, with the reason CanWrite gives.
                foreach (var dir in new[] {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel") })
                {
                    string why;
                    if (!DataFileCheck.CanWrite(dir, out why))
                    {
                        Log("[Startup] can't write to " + dir + ": " + why);
                        StartupGuard.Report("DraleRel can't write its data folder", dir + ": " + why);
                    }
                }

                if (StartupGuard.SafeMode)
                {
                    List<DataFileCheck.Finding> full = null;
                    // A full check that throws still calls FilesChecked, passing null.
                    try { full = DataFileCheck.RunDefault(folder); }
                    catch (Exception) { }
                    StartupGuard.FilesChecked(full);
                }

                StartupGuard.Stage("data files checked");
            }
            catch (Exception) { }
        }

        #endregion

        #region <Window>

        /// <summary>
        /// Called once the main window is up: records it, runs the full database check and the setup's report in the background,
        /// and keeps the window on a visible screen — now and whenever the display settings change.
        /// </summary>
        public static void AfterWindowShown(Window w)
        {
            try { StartupGuard.MarkWindowShown(); } catch (Exception) { }

            try
            {
                var app = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel");
                Directory.CreateDirectory(app);
                // Overwritten on every start with the local time in round-trip ("o") format, so
                // the file holds the latest moment the window appeared.
                File.WriteAllText(Path.Combine(app, "window-shown.txt"), DateTime.Now.ToString("o"));
            }
            catch (Exception) { }

            // Runs on a thread-pool thread so the database check and the setup report do not hold
            // up the UI. Each part has its own try, so a failure in one does not skip the other.
            Task.Run(() =>
            {
                try
                {
                    var findings = DataFileCheck.CheckInstalledDatabases(AppDomain.CurrentDomain.BaseDirectory);
                    if (findings.Count > 0)
                        StartupGuard.Report("DraleRel found damaged files at startup",
                                             string.Join("; ", findings.Select(f => f.ToString())));
                }
                catch (Exception) { }

                try
                {
                    // A null result means there is nothing to report.
                    var problems = InstallProblems.TakeNew();
                    if (problems != null)
                        StartupGuard.Report("DraleRel setup found files in use", problems);
                }
                catch (Exception) { }
            });

            // A null window still gets the records and the background checks; only the screen
            // handling is skipped.
            if (w == null)
                return;

            try { KeepOnScreen(w); } catch (Exception) { }

            try
            {
                // DisplaySettingsChanged is raised on a system-events thread, so the re-check is
                // sent to the window's dispatcher before touching the window.
                SystemEvents.DisplaySettingsChanged += (s, e) =>
                    w.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try { KeepOnScreen(w); } catch (Exception) { }
                    }));
            }
            catch (Exception) { }
        }

        #endregion

        #region <Relaunch>

        /// <summary>
        /// Leaves safe mode: clears the repair flag, reports the restart, starts a fresh copy and closes this one.
        /// If the new copy cannot be started, the user is told and this one stays.
        /// </summary>
        public static void RestartNormally()
        {
            try
            {
                // RepairDone and the report run first. If starting the new copy then fails, both
                // have already happened, and this copy stays up with a message.
                StartupGuard.RepairDone();
                StartupGuard.Report("DraleRel restarted normally from safe mode",
                    "Crash stages: " + string.Join(" | ", StartupGuard.CrashStages) + ". Files rebuilt: " + StartupGuard.FilesRebuilt);

                var exe = Assembly.GetEntryAssembly().Location;
                // The previous copy's pid travels with the argument, so the new one can wait for it to exit.
                var psi = new ProcessStartInfo(exe, StartupSafety.RestartedFromArg + " " + Process.GetCurrentProcess().Id)
                {
                    UseShellExecute  = false,
                    WorkingDirectory = Path.GetDirectoryName(exe),
                };
                // Without the shell the executable starts directly, with this process's rights.
                // The returned handle is disposed at once because nothing waits on it.
                using (Process.Start(psi)) { }
            }
            catch (Exception e)
            {
                Log("[Startup] restart from safe mode: " + e.Message);
                // return skips the shutdown, so the user keeps a running copy after the message.
                MessageBox.Show(Loc.T("Legacy.Startup.SafeModeOff"), "DraleRel", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None, Rtl.MessageBoxOptions);
                return;
            }
            ExitLog.Reason("restart from safe mode");
            // Shutdown happens only after the new copy has started, and that copy waits for this
            // pid to exit in WaitForRestartedParent.
            try { System.Windows.Application.Current?.Shutdown(); } catch (Exception) { }
        }

        /// <summary>
        /// Launches a new, elevated copy FIRST — so a declined prompt leaves this one untouched — and then this one exits.
        /// False = the user said no, or the copy could not be started.
        /// </summary>
        public static bool RestartAsAdmin(string extraArgs = null)
        {
            try
            {
                var exe = Assembly.GetEntryAssembly().Location;
                // Example: from pid 4120 with extraArgs "--x", the new copy gets "--restartedfrom
                // 4120 --x".
                var psi = new ProcessStartInfo(exe, StartupSafety.RestartedFromArg + " " + Process.GetCurrentProcess().Id + (string.IsNullOrEmpty(extraArgs) ? "" : " " + extraArgs))
                {
                    // The runas verb needs the shell. It shows the elevation prompt, and
                    // Process.Start throws Win32Exception when the user declines; any
                    // Win32Exception returns false without logging.
                    UseShellExecute  = true,
                    Verb             = "runas",
                    WorkingDirectory = Path.GetDirectoryName(exe),
                };
                using (Process.Start(psi)) { }
            }
            catch (Win32Exception) { return false; }          // the elevation prompt was declined
            catch (Exception e)
            {
                Log("[Startup] restart as administrator: " + e.Message);
                return false;
            }
            // Reached only after the elevated copy has started.
            ExitLog.Reason("restarted as administrator");
            try { System.Windows.Application.Current?.Shutdown(); } catch (Exception) { }
            return true;
        }

        /// <summary>After a re-launch, waits (up to 20 s) for the copy that started this one to exit.</summary>
        public static void WaitForRestartedParent(string[] args)
        {
            try
            {
                // Example: args "--restartedfrom 4120" give i = 0 and pid 4120. A missing or
                // non-numeric value after the flag returns at once.
                var i = Array.IndexOf(args ?? new string[0], StartupSafety.RestartedFromArg);
                if (i < 0 || i + 1 >= args.Length) return;
                if (!int.TryParse(args[i + 1], out var pid)) return;
                // GetProcessById throws when the parent has already exited, and the catch turns
                // that into an immediate return. Otherwise the wait is capped at 20 s, and a
                // timeout is not checked.
                using (var p = Process.GetProcessById(pid)) p.WaitForExit(20000);
            }
            catch (Exception) { }
        }

        #endregion

        #region <Window on a visible screen>

        /// <summary>
        /// Brings the window back onto a visible screen. Works in DIPs: the screens' working areas are converted from device
        /// pixels, which on a scaled display differ from the monitor's size. Lowering the minimum size lets it fit.
        /// </summary>
        public static void KeepOnScreen(Window w)
        {
            // Maximized and minimized windows are left where they are.
            if (w.WindowState != WindowState.Normal) return;

            var src = PresentationSource.FromVisual(w);
            // Without a presentation source, for instance before the window is shown, the identity
            // matrix treats device pixels as DIPs.
            var dpi = src?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;     // device -> DIP

            // The primary screen is listed first, and ClampToWorkArea receives the screens in that
            // order.
            var screens = System.Windows.Forms.Screen.AllScreens
                .OrderByDescending(s => s.Primary)
                .Select(s => { var a = s.WorkingArea;
                               // Both corners are transformed. For example, at 150% scaling a
                               // 1920x1040 working area becomes 1280x693.3 DIPs.
                               var p1 = dpi.Transform(new Point(a.Left, a.Top)); var p2 = dpi.Transform(new Point(a.Right, a.Bottom));
                               return new StartupRules.Box(p1.X, p1.Y, p2.X - p1.X, p2.Y - p1.Y); })
                .ToList();

            // ActualWidth and ActualHeight are 0 before layout, so the set size is used until
            // then.
            var cur = new StartupRules.Box(w.Left, w.Top,
                                           w.ActualWidth  > 0 ? w.ActualWidth  : w.Width,
                                           w.ActualHeight > 0 ? w.ActualHeight : w.Height);
            var fix = StartupRules.ClampToWorkArea(cur, screens);

            // Exact equality means the window already fits, so nothing is written or logged;
            // repeated display-change callbacks stay quiet.
            if (fix.X == cur.X && fix.Y == cur.Y && fix.W == cur.W && fix.H == cur.H)
                return;

            // The minimums are lowered first; otherwise WPF would keep Width and Height at the old
            // minimum and the window would not fit.
            if (w.MinWidth  > fix.W) w.MinWidth  = fix.W;
            if (w.MinHeight > fix.H) w.MinHeight = fix.H;
            w.Width = fix.W; w.Height = fix.H; w.Left = fix.X; w.Top = fix.Y;
            Log("[Startup] window moved onto the screen: " + cur + " -> " + fix);
        }

        #endregion

        /// <summary>
        /// With no StartupGuard.Log set nothing is written, and a logger that throws is ignored.
        /// </summary>
        static void Log(string line) { try { StartupGuard.Log?.Invoke(line); } catch (Exception) { } }
    }
}
