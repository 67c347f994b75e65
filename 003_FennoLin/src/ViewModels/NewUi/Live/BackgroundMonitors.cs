/*
 * Runs the app's periodic background checks from three DispatcherTimers and pushes each check's
 * real work onto thread-pool tasks, so the timer ticks only schedule work. One 5-second timer
 * polls camera and microphone use. A second 5-second timer runs the modes tick every time and the
 * low-memory watch every third tick. A 60-second timer runs the slower checks in one batch. Busy
 * flags make a tick skip while the previous run of its group is still going, failures are
 * swallowed or logged once, and popups are built off the UI thread, then shown through the stored
 * Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Services;
using Services.AntiTracking;
using Services.BackgroundApps;
using Services.DiskHealth;
using Services.Modes;
using Services.Rescue;
using Services.Tuneup;
using Services.SecurityExtras;
using FennoLin.Views.NewUi;
using Services.Settings;

namespace FennoLin.ViewModels.NewUi.Live
{
    public class BackgroundMonitors
    {
        private readonly Dispatcher _ui;
        /// <summary>
        /// Navigation callback taking a screen key such as "modes", "diskhealth", "scan" or
        /// "extensions:" plus a browser name; it may be null, and every use checks for that.
        /// </summary>
        private readonly Action<string> _go;
        /// <summary>
        /// Invoked from a pool thread after every modes tick that ends with a mode other than None;
        /// while null, nothing happens.
        /// </summary>
        public Action ModeOn { get; set; }
        /// <summary>
        /// Defaults to false, so auto-sleep and the tracking lock stay off until a real check is
        /// assigned; every call is wrapped in try/catch.
        /// </summary>
        public Func<bool> IsPro { get; set; } = () => false;
        private DispatcherTimer _fast, _slow;
        /// <summary>
        /// Shared by the camera timer and the 60-second batch through Work, so while either is
        /// running, the other's tick is skipped.
        /// </summary>
        private bool _busy;
        private DispatcherTimer _modesTimer;
        private bool _modesBusy;
        private bool _memBusy;
        /// <summary>
        /// The last failure message for the memory and modes ticks, so a failure that repeats every
        /// tick is logged once until the message changes.
        /// </summary>
        private string _lastMemTickError;
        private string _lastModesTickError;
        private readonly ModesService _modes = new ModesService();
        private Services.Modes.LowMemoryWatch _lowMem;
        /// <summary>
        /// The last logged "blocked|mode|fire" signature and its log time, used to throttle the
        /// low-memory diagnostic line.
        /// </summary>
        private string _lastLowMemState;
        private DateTime _lastLowMemLog = DateTime.MinValue;
        private string _lastLowMemIdle;
        private Services.Modes.MemoryReader _memReader;
        private readonly CameraMic _cam = new CameraMic();
        private readonly SelfProtection _self = new SelfProtection();
        /// <summary>
        /// App|device pairs already alerted, compared case-insensitively; it is never cleared, so
        /// each pair pops up at most once for the life of this instance.
        /// </summary>
        private readonly HashSet<string> _cameraAlerted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These gates start at MinValue, so each check is due on its first slow tick, unless
        /// another condition holds it back.
        /// </summary>
        private DateTime _lastLockCheck = DateTime.MinValue;
        private DateTime _lastFpRetry = DateTime.MinValue;
        private DateTime _lastUnknownSend = DateTime.MinValue;
        private AutoSleep _autoSleep;
        private AutoSleep _autoSleepDry;
        /// <summary>
        /// Start time, used to keep the tracking lock check from running in the first 5 minutes.
        /// </summary>
        private readonly DateTime _started = DateTime.UtcNow;
        private DateTime _lastExtCheck = DateTime.MinValue;
        public BackgroundMonitors(Dispatcher ui, Action<string> go) { _ui = ui; _go = go; }

        /// <summary>
        /// The DispatcherTimers bind to the dispatcher of the calling thread, so Start must run on
        /// the UI thread for the ticks to land there.
        /// </summary>
        public void Start()
        {
            NewUiController.ModesLog("[modes] background monitors started");
            // Set before the restore task starts, so RunModes skips ticks until leftovers are
            // restored; the finally clears the flag even if the restore throws.
            _modesBusy = true;
            System.Threading.Tasks.Task.Run(new System.Action(() => {
                try {
                    new ModesService().RestoreLeftovers();
                }
                catch (Exception) {
                }
                finally {
                    _modesBusy = false;
                }
            }));
            // The two cleanup calls have separate try blocks, so a failure in the first still lets
            // the second run.
            System.Threading.Tasks.Task.Run(new System.Action(() => {
                try {
                    Services.Tuneup.RegistryCompactor.RemoveOldRunOnce();
                }
                catch (Exception) {
                }
                try {
                    Services.Tuneup.RegistryCompactor.Real().CleanUpAfterRestart();
                }
                catch (Exception) {
                }
            }));
            _fast = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _fast.Tick += (s, e) => Work(CameraCheck);            // camera and microphone
            _fast.Start();
            _modesTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            var ticks = 0;
            // The ticks counter is captured by the lambda, so every third 5-second tick (every 15
            // s) also runs the memory check.
            _modesTimer.Tick += (s, e) => { RunModes(); if (((++ticks) % 3) == 0) RunMemory(); };
            _modesTimer.Start();
            _slow = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            // The checks run in this order in one task, and each has its own interval or feature
            // gate. Not all of them catch their own errors, so an exception in one skips the later
            // ones until the next tick; Work swallows it.
            _slow.Tick += (s, e) => Work(() => { ExtensionCheck(); DiskHealthDaily(); ServiceCheck(); AutoSleepTick(); AntiTrackLockCheck(); FalsePositiveRetry(); UnknownItemsSend(); });
            _slow.Start();
        }

        /// <summary>
        /// The flag is checked and set on the timer's UI-thread tick and cleared by the task when
        /// it ends, so at most one Work action runs at a time.
        /// </summary>
        private void Work(Action a)
        {
            if (_busy) return;
            _busy = true;
            Task.Run(() => { try { a(); } catch (Exception) { } finally { _busy = false; } });
        }

        /// <summary>
        /// Same skip-while-running pattern as Work, with its own flag, so modes ticks don't wait on
        /// the camera or slow checks.
        /// </summary>
        private void RunModes()
        {
            if (_modesBusy) return;
            _modesBusy = true;
            Task.Run(() => { try { ModesTick(); } catch (Exception) { } finally { _modesBusy = false; } });
        }

        private void RunMemory()
        {
            if (_memBusy) return;
            _memBusy = true;
            Task.Run(() => { try { LowMemoryTick(); } catch (Exception x) { if (x.Message != _lastMemTickError) { _lastMemTickError = x.Message; NewUiController.ModesLog("[modes] low-memory tick failed: " + x.GetType().Name + ": " + x.Message); } } finally { _memBusy = false; } });
        }

        private void FalsePositiveRetry()
        {
            // The timestamp is set before the call, so a failed retry still waits the full 30
            // minutes.
            if (DateTime.UtcNow - _lastFpRetry < TimeSpan.FromMinutes(30)) return;
            _lastFpRetry = DateTime.UtcNow;
            try { FennoLin.Views.NewUi.NotSpywareWindow.Reporter.RetryQueued(); }
            catch (Exception) { }
        }

        private void UnknownItemsSend()
        {
            // Skipped while the active mode pauses scheduled work; otherwise sends at most every 5
            // minutes.
            if (ModeHoldsWork || DateTime.UtcNow - _lastUnknownSend < TimeSpan.FromMinutes(5)) return;
            _lastUnknownSend = DateTime.UtcNow;
            try { Services.Reputation.UnknownItems.SendDue(); }
            catch (Exception) { }
        }

        private static bool ModeHoldsWork { get { return Services.Modes.ModesService.ScheduledWorkPaused; } }

        /// <summary>
        /// If Tick throws, ActiveMode is used instead, so ModeOn still fires for a mode that is
        /// already on; if that also throws, m stays None.
        /// </summary>
        private void ModesTick()
        {
            Services.Modes.Mode m = Services.Modes.Mode.None;
            try
            {
                m = _modes.Tick();
            }
            catch (Exception x)
            {
                if (x.Message != _lastModesTickError)
                {
                    _lastModesTickError = x.Message;
                    NewUiController.ModesLog("[modes] tick failed: " + x.GetType().Name + ": " + x.Message);
                }
                try { m = ModesService.ActiveMode; } catch (Exception) { }
            }
            if (m != Services.Modes.Mode.None && ModeOn != null) ModeOn();
        }

        /// <summary>
        /// Logs an idle reason only when it differs from the last one logged. The value is never
        /// reset when the watch becomes active, so a later return to the same idle reason is not
        /// logged again.
        /// </summary>
        private void LowMemOnce(string line)
        {
            if (line == _lastLowMemIdle) return;
            _lastLowMemIdle = line;
            NewUiController.ModesLog(line);
        }

        private void LowMemoryTick()
        {
            if (!FeatureFlags.IsOn("modes"))
            {
                LowMemOnce("[modes] low-memory watch idle: features.json switches \"modes\" off");
                return;
            }
            // Item1 is the memory load percentage, compared against HighPercent and printed with a
            // percent sign below.
            var ms = Services.Modes.MemoryReader.Status();
            if (ms == null) { LowMemOnce("[modes] low-memory watch idle: memory status unavailable"); return; }
            if (_memReader == null) _memReader = new Services.Modes.MemoryReader();
            var paging = _memReader.PagesInPerSec();
            // Created once and seeded with the last-shown time saved in the mode options.
            if (_lowMem == null)
                _lowMem = new Services.Modes.LowMemoryWatch { LastShownUtc = _modes.LoadOptions().LowMemoryShownUtc };
            // Popup blocking is only queried when the load is at or above HighPercent; below that,
            // blocked is false.
            var blocked = ms.Item1 >= _lowMem.HighPercent && Services.Modes.LowMemoryWatch.PopupsBlockedNow();
            var mode = Services.Modes.ModesService.ActiveMode;
            var fire = _lowMem.Sample(ms.Item1, paging, blocked, mode);
            var sig = blocked + "|" + mode + "|" + fire;
            // Logs when the load is within 5 points of HighPercent and either the signature
            // changed or 15 minutes have passed. For example, with HighPercent at 85, a load of 81
            // logs once, and then again only on a change or after 15 minutes.
            if (ms.Item1 >= _lowMem.HighPercent - 5 && (sig != _lastLowMemState || DateTime.UtcNow - _lastLowMemLog >= TimeSpan.FromMinutes(15)))
            {
                _lastLowMemLog = DateTime.UtcNow;
                _lastLowMemState = sig;
                string pauseWhy = null;
                if (blocked) { try { PCUtils.IsUserBusyForPopups(out pauseWhy); } catch (Exception) { } }
                NewUiController.ModesLog("[modes] low memory: load " + ms.Item1 + "%, paging avg " + Math.Round(_lowMem.AveragePaging()) + "/s, popups blocked " + blocked + (pauseWhy != null ? " (" + pauseWhy + ")" : "") + ", mode " + mode + ", last shown " + (_lowMem.LastShownUtc.HasValue ? _lowMem.LastShownUtc.Value.ToString("o") : "never") + " -> " + (fire ? "show" : "wait"));
            }
            if (!fire) return;
            // When Problems notifications are off, this returns before Shown, so the last-shown
            // time is not updated.
            if (!NotifySettings.Load().Problems) { System.Diagnostics.Trace.WriteLine("[modes] low-memory notice not shown (Problems notifications off)"); return; }
            // Records the show in memory, then persists it in the options; a save failure is
            // ignored, and the in-memory time still applies.
            _lowMem.Shown();
            try
            {
                var o = _modes.LoadOptions();
                o.LowMemoryShownUtc = _lowMem.LastShownUtc;
                _modes.SaveOptions(o);
            }
            catch (Exception) { }
            List<BackgroundApp> heavy;
            // The three apps with the most memory, from the cached list; if listing fails, the
            // notice is shown with no apps.
            try { heavy = Services.TrustRating.TrustRatingService.CachedOnly(() => new BackgroundAppsService().List(true)).OrderByDescending(a => a.MemoryMB).Take(3).ToList(); }
            catch (Exception) { heavy = new List<BackgroundApp>(); }
            System.Diagnostics.Trace.WriteLine("[modes] low-memory notice: memory " + ms.Item1 + "% for 2+ minutes, paging " + Math.Round(_lowMem.AveragePaging()) + " pages/s; top: " + string.Join(", ", heavy.Select(a => a.Name + " " + a.MemoryMB + " MB")));
            var content = AlertContent.LowMemory(ms.Item1, heavy.Select(a => Tuple.Create(a.Name, a.MemoryMB, a.Pids.Count)).ToList());
            _ui.BeginInvoke(new Action(() =>
            {
                var win = new AlertPopupWindow(content)
                {
                    Act = choice => {
                        // Choice 2 opens the modes screen. Any other choice turns on Mode.Coder
                        // without stopping non-essential apps and reports how many apps were put
                        // to sleep.
                        if (choice == 2) { _ui.BeginInvoke(new Action(() => { if (_go != null) _go("modes"); }), new object[0]); return null; }
                        var r = _modes.TurnOn(Services.Modes.Mode.Coder, stopNonEssential: false);
                        System.Diagnostics.Trace.WriteLine("[modes] Coder Mode turned on from the low-memory notice: " + r.AppsSlept + " apps asleep");
                        return new PopupOutcome(Services.Localization.Loc.F("Alerts.LowMemory.Done", new object[] { Services.Localization.Loc.P("Tools.Modes.AppCount", r.AppsSlept) }), 4000);
                    }
                };
                win.Show();
                // The popup closes itself if it is unanswered after 30 seconds.
                win.CloseUnansweredAfter(TimeSpan.FromSeconds(30));
            }), new object[0]);
        }

        private void Show(AlertContent c, Func<int, PopupOutcome> act)
        {
            // The Protection setting is read on the calling thread for each popup, so turning it
            // off takes effect on the next alert.
            if (!NotifySettings.Load().Protection) { System.Diagnostics.Trace.WriteLine("[alerts] not shown (Protection alerts off): " + (c != null ? c.Heading : null)); return; }
            _ui.BeginInvoke(new Action(() =>
            {
                var win = new AlertPopupWindow(c) { Act = act };
                win.Show();
            }));
        }

        private void CameraCheck()
        {
            if (!FeatureFlags.IsOn("cameramic")) return;
            if (!NewUiController.CameraAlertsOn) return;
            if (!CameraMic.Supported) return;
            foreach (var u in _cam.UnknownInUse(_cam.Read()))
            {
                // Add returns false for a pair already present, so the HashSet works as both the
                // check and the record.
                if (!_cameraAlerted.Add(u.App + "|" + u.Device)) continue; // one popup per app and device
                var app = System.IO.Path.GetFileName(u.App);
                Show(AlertContent.CameraInUse(u.Device, u.App, u.Trust.ToString()),
                    choice =>
                    {
                        // Any choice other than 1 counts as allowing the app. A failed block is
                        // still reported, with blocked left false.
                        if (choice != 1) return new PopupOutcome(Services.Blocker.PopupResultText.CameraAllowed(app), 3000);
                        bool blocked = false; try { _cam.Block(u, new RescueCenter()); blocked = true; } catch (Exception) { }
                        return new PopupOutcome(Services.Blocker.PopupResultText.CameraBlocked(app, u.Device, blocked), 3000);
                    });
            }
        }

        private void DiskHealthDaily()
        {
            if (!FeatureFlags.IsOn("diskhealth")) return;
            if (ModeHoldsWork) return;
            var m = new DiskHealthMonitor();
            var st = m.Load();
            // The 24-hour gate uses the last-check time saved by the disk monitor, not a field
            // here.
            if (DateTime.UtcNow - st.LastCheckUtc < TimeSpan.FromHours(24)) return;
            var worse = m.DailyCheck();
            System.Diagnostics.Trace.WriteLine("[diskhealth] daily check: " + worse.Count + " drive(s) got worse");
            // No popup when no drive got worse, or when warnings are off in the monitor's saved
            // state.
            if (worse.Count == 0 || !st.Warn) return;
            if (!NotifySettings.Load().Problems) { System.Diagnostics.Trace.WriteLine("[diskhealth] popup not shown (Problems notifications off)"); return; }
            // When several drives got worse, the one with the highest Verdict value is shown.
            var drive = worse.OrderByDescending(r => r.Verdict).First();
            var content = new AlertContent
            {
                Heading = Services.Localization.Loc.T("Alerts.DiskHealth.Heading"),
                Body = Services.Localization.Loc.T("Alerts.DiskHealth.Body"),
                ItemName = drive.Name,
                ItemDetail = drive.Description,
                Primary = Services.Localization.Loc.T("Alerts.DiskHealth.Open"),
                Secondary = Services.Localization.Loc.T("Alerts.DiskHealth.Later"),
                PrimaryIsRed = drive.Verdict == DiskVerdict.NowFailing
            };
            _ui.BeginInvoke(new Action(() =>
            {
                var win = new AlertPopupWindow(content)
                {
                    Act = choice =>
                    {
                        // Choice 1 opens the disk health screen; returning null gives no result
                        // text.
                        if (choice == 1) _ui.BeginInvoke(new Action(() => { if (_go != null) _go("diskhealth"); }));
                        return null;
                    }
                };
                win.Show();
            }));
        }

        private void ExtensionCheck()
        {
            if (!FeatureFlags.IsOn("extwatch")) return;
            // The gate is kept only in memory, so the first slow tick after each start checks
            // right away. The pause check comes before the timestamp is set, so a paused run
            // retries on the next tick.
            if (DateTime.UtcNow - _lastExtCheck < TimeSpan.FromHours(24)) return;
            if (ModeHoldsWork) return;
            _lastExtCheck = DateTime.UtcNow;
            foreach (var change in new ExtensionChangeWatch().Check(ExtensionChangeWatch.ReadInstalled()))
            {
                // The key is browser|profile|id, matching the lookup below, so parts[0] is the
                // browser.
                var parts = change.After.Key.Split('|');
                var name = change.After.Name;
                Show(AlertContent.ExtensionChanged(change, parts[0]),
                    choice =>
                    {
                        if (choice != 1) return new PopupOutcome(Services.Blocker.PopupResultText.ExtensionKept(name), 3000);
                        Services.BrowserExtensions.BrowserExtension e = null;
                        try
                        {
                            // Looks up the installed extension whose key matches the changed one;
                            // if it is gone or the lookup fails, it is reported as not removed.
                            e = Services.BrowserExtensions.BrowserExtensionsService.GetAll()
                                .FirstOrDefault(x => x.Browser + "|" + x.Profile + "|" + x.Id == change.After.Key);
                        }
                        catch (Exception) { }
                        if (e == null) return new PopupOutcome(Services.Blocker.PopupResultText.ExtensionRemoved(name, false, false, null), 3000);
                        Services.BrowserExtensions.BrowserExtensionRemover.Result done = null;
                        try
                        {
                            done = new Services.BrowserExtensions.BrowserExtensionRemover { Rescue = new RescueCenter() }.Remove(e);
                        }
                        catch (Exception) { }
                        // Opens that browser's extensions screen after the removal attempt,
                        // whatever its outcome.
                        if (_go != null) _go("extensions:" + parts[0]);
                        return new PopupOutcome(Services.Blocker.PopupResultText.ExtensionRemoved(name, true, done != null && done.Done, done != null ? done.Message : null), 4000);
                    });
            }
        }

        private void ServiceCheck()
        {
            if (!FeatureFlags.IsOn("selfprotection")) return;
            try
            {
                using (var sc = new System.ServiceProcess.ServiceController(Services.Uninstaller.UninstallerService.WatcherServiceName))
                {
                    // StartPending counts as running, so a service that is already starting is not
                    // started again.
                    bool running = sc.Status == System.ServiceProcess.ServiceControllerStatus.Running
                        || sc.Status == System.ServiceProcess.ServiceControllerStatus.StartPending;
                    if (!_self.ShouldRestartService(running)) return;
                    sc.Start();
                    // When RecordRestart returns true, the warning box is shown on the UI thread
                    // and the scan screen is opened.
                    if (_self.RecordRestart())
                        _ui.BeginInvoke(new Action(() =>
                        {
                            MessageBox.Show(Application.Current != null ? Application.Current.MainWindow : null,
                                SelfProtection.KeepsClosingMessage, "DraleRel",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                            if (_go != null) _go("scan");
                        }));
                }
            }
            catch (Exception) { }
        }

        private void AutoSleepTick()
        {
            bool pro = false;
            try { pro = IsPro(); } catch (Exception) { }
            bool on = AutoSleepSetting.IsOn;

            // The dry run works apart from the Pro and setting checks, and only writes each
            // decision through AutoSleepDryRun.Write.
            if (AutoSleepDryRun.IsOn)
            {
                if (_autoSleepDry == null)
                    _autoSleepDry = new AutoSleep(null)
                    {
                        DryRun = true,
                        Decided = (a, kind, reason) => { Services.BackgroundApps.AutoSleepDryRun.Write(a, kind, reason, System.DateTime.UtcNow); }
                    };
                try { _autoSleepDry.Tick(); } catch (Exception) { }
            }

            // The real instance is created only once Pro, the setting and the feature flag all
            // hold. After that, Run is called every tick with the current pro and on values,
            // including after they turn off.
            if (_autoSleep == null)
            {
                if (!pro || !on || !FeatureFlags.IsOn("autosleep")) return;
                _autoSleep = new AutoSleep(null);
            }
            _autoSleep.Run(pro, on);
        }

        private void AntiTrackLockCheck()
        {
            if (!FeatureFlags.IsOn("antitrack")) return;
            // Waits 5 minutes after start, then runs at most every 6 hours. The timestamp is set
            // before the Pro check, so a non-Pro user is checked again only after another 6 hours.
            if (DateTime.UtcNow - _started < TimeSpan.FromMinutes(5)) return;
            if (DateTime.UtcNow - _lastLockCheck < TimeSpan.FromHours(6)) return;
            if (ModeHoldsWork) return;
            _lastLockCheck = DateTime.UtcNow;
            bool pro = false;
            try { pro = IsPro(); } catch (Exception) { }
            if (!pro) return;
            try { new Services.AntiTracking.AntiTrackingService { Rescue = new RescueCenter() }.EnforceLock(); }
            catch (Exception) { }
        }
    }
}
