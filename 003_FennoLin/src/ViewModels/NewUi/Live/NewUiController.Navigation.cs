/*
 * Routes every screen change through Go, which applies key redirects, keeps a back stack of keys,
 * marks screens whose feature flag is off, builds the view model with Build and publishes it as
 * Current. Slow screens go through Loading, which shows a placeholder and swaps in the built view
 * model only if the same holder is still current. The constructor wires the home frame's commands
 * and subscribes to shell, licence, flag, language and palette events, most of which re-run Go on
 * the current key without touching history. Run and InvokeOnUi marshal work onto the dispatcher
 * the constructor captures.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Prism.Commands;
using Prism.Mvvm;
using Services.Cleaning;
using Services.Localization;
using Services.Startup;
using FennoLin.Interfaces.ViewModels;
using FennoLin.ViewModels.NewUi.Screens;

namespace FennoLin.ViewModels.NewUi.Live
{
    /// <summary>
    /// The complete UI controller — owns each screen, every action, and live progress.
    /// </summary>
    public partial class NewUiController : BindableBase
    {
        #region Home screen + navigation

        public HomeScreenViewModel Frame { get; } = new HomeScreenViewModel();
        string _nav = "scan";
        /// <summary>
        /// History of screen keys: Go pushes the key being left unless it is the same key or the
        /// transient "scanning" screen, Back pops it, and clearBack empties it.
        /// </summary>
        readonly Stack<string> _back = new Stack<string>();
        /// <summary>
        /// Screen roots NoteRebuild has already reported, so each root is reported at most once for
        /// the life of this instance.
        /// </summary>
        readonly HashSet<string> _rebuildReported = new HashSet<string>();
        public IBrowserProcesses BrowserOs = new WindowsBrowserProcesses();          // injectable in tests
        readonly List<string> _browsersSkipped = new List<string>();                 // per-run: browsers we refused to stop
        public Func<System.Threading.CancellationToken, CleanEnv> NewCleanEnv =
            // A hard ceiling on every scan — a hung check would otherwise leave the run spinning forever.
            t => CleanEnv.Current(t, TimeSpan.FromMinutes(3));
        List<Tuple<string, Services.Models.IErrorItem>> _selectedAtClick = new List<Tuple<string, Services.Models.IErrorItem>>();
        string _scanType = "Manual";
        readonly HashSet<string> _clipChecked = new HashSet<string>(StringComparer.Ordinal);

        DateTime _defsCheckedUtc = DateTime.MinValue;
        public Services.Utils.ServerComputerList ComputersSource = new Services.Utils.ServerComputerList();
        /// <summary>How a subscription email is checked.</summary>
        public Services.Utils.ActivationLookup Lookup = new Services.Utils.ActivationLookup();
        readonly object _proEndedGate = new object();

        /// <summary>FennoLin's own restart.</summary>
        public Action RestartNormallyAction { get; set; } = FennoLin.Utils.StartupSafety.RestartNormally;

        ConcurrentDictionary<string, List<ExtraItem>> _extras = NewExtras();
        List<string> _stealersRemoved = new List<string>();
        readonly Services.Utils.TaskGuard _scanGuard = new Services.Utils.TaskGuard();
        readonly Stopwatch _timingSw = new Stopwatch();
        readonly HashSet<string> _shownDone = new HashSet<string>();
        Services.Utils.ScanProgress _progress = new Services.Utils.ScanProgress(null, 0);
        readonly Dictionary<string, int> _finalCounts = new Dictionary<string, int>();
        List<string> _cleanKeys = new List<string>();
        readonly HashSet<string> _cleanDone = new HashSet<string>();
        public Func<Services.DriversUpdater.OptionalDriverService> NewOptionalDriverService =
            () => new Services.DriversUpdater.OptionalDriverService();
        /// <summary>
        /// Keys that differ only in letter case map to one entry.
        /// </summary>
        readonly ConcurrentDictionary<string, Services.Models.Antispyware.FileSpywareDefinition> _matches =
            new ConcurrentDictionary<string, Services.Models.Antispyware.FileSpywareDefinition>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> _notCheckedReported = new HashSet<string>();
        List<string> _subNames = new List<string>();
        readonly List<string> _fixNotes = new List<string>();
        readonly List<string> _adminSkippedNotes = new List<string>();
        public Func<Services.SoftwareUpdater.IProgramProcesses> NewProgramProcesses =
            () => new Services.SoftwareUpdater.WindowsProgramProcesses();
        public Func<Services.SoftwareUpdater.IUserShell> NewUserShell =
            () => new Services.SoftwareUpdater.WindowsUserShell();
        readonly object _bgLock = new object();
        public Func<Services.WindowsCleanup.WindowsCleanupService> NewWindowsCleanup =
            () => new Services.WindowsCleanup.WindowsCleanupService();

        #endregion

        /// <summary>Runs a UI-thread edit: inline when already on the dispatcher (or when there is
        /// none), otherwise queued onto it.</summary>
        void Run(Action a) { if (_ui == null || _ui.CheckAccess()) a(); else _ui.BeginInvoke(a); }

        /// <summary>Synchronous twin of Run: executes on the UI thread and WAITS. Use it for state the
        /// very next statement reads.</summary>
        void InvokeOnUi(Action a) { if (_ui == null || _ui.CheckAccess()) a(); else _ui.Invoke(a); }

        /// <summary>
        /// With a shell present the shell's activation decides; without one, as under tests, the
        /// stored _testPro flag does.
        /// </summary>
        bool IsPro => _shell?.IsActivated ?? _testPro;

        // A license change refreshes the shell, the scan and settings engines and the open screen,
        // not just the home frame.
        void OnLicenseChanged(bool pro)
        {
            // Without a shell, the stored flag is the only place the licence state lives, and
            // IsPro reads it.
            if (_shell == null) _testPro = pro;
            else
            {
                // Assigned only when it differs, so a matching state leaves the shell untouched.
                if (_shell.IsActivated != pro) _shell.IsActivated = pro;
                // Each shell update sits in its own try, so a failing title still lets the engines
                // below be updated.
                try { _shell.Title = pro ? "DraleRel Pro" : Loc.T("Options.License.WindowTitleFree"); }
                catch (Exception ex) { Log("[License] title", ex); }
                // IsPro is read after the assignment above, so the scan and settings engines
                // follow the shell's value rather than the raw argument.
                try { if (_shell.ScanRepairVM != null && _shell.ScanRepairVM.IsActivated != IsPro) _shell.ScanRepairVM.IsActivated = IsPro; }
                catch (Exception ex) { Log("[License] scan engine", ex); }
                try { if (_shell.SettingsVM != null && _shell.SettingsVM.IsActivated != IsPro) _shell.SettingsVM.IsActivated = IsPro; }
                catch (Exception ex) { Log("[License] settings", ex); }
            }
            // A Pro holder's verified email on the open Options screen is remembered.
            if (IsPro && Current?.Screen is OptionsViewModel o && Services.Utils.ActivationLookup.EmailOk(o.EmailInput))
                Services.Utils.AccountEmail.Remember(o.EmailInput.Trim());
            Frame.IsPro = IsPro;
            // Re-opening the current key with push false rebuilds the screen so Pro markers
            // update, without adding a history entry.
            if (Current != null)
            {
                // Inside the report screen, refresh ONLY its trailing bar — never the page above it.
                if (Current.Screen is SysReportViewModel srep && srep.SendBar != null)
                    srep.SendBar.LicenseChanged(IsPro);
                else
                    Go(Current.Key, push: false);
            } // refresh Pro badges/markers
            ProNowIfActivated();
            CheckProEnded();
        }

        /// <summary>
        /// Opens the subscription tab of Options; the screen being left is pushed, so Back returns
        /// to it.
        /// </summary>
        void Upgrade() => Go("options:subscription");

        NewUiController(IShellViewModel ishell, bool testPro)
        {
            // Both fields must be set before anything reads IsPro, which the frame assignment
            // below already does.
            _shell = ishell as ShellViewModel; _testPro = testPro;
            if (_shell != null)
            {
                //   this instance owns the scan's browser sessions from here on.
                ScanRepairViewModel.NewUiHandlesBrowsers = true;
                ScanRepairViewModel.RestartToFinish += n => Run(() =>
                {
                    if (Current?.Screen is CompleteViewModel cv) cv.RestartLine = Loc.T("Scan.Clean.Restart");
                });
            }
            // Captured before any event handler can call Run; when there is no application the
            // dispatcher stays null and Run executes inline.
            _ui = Application.Current?.Dispatcher;
            // Admin requests that never get approved are reported by us.
            if (_shell != null) Services.Admin.ProtectionChanges.NotApprovedNotice =
                () => Tell(Services.Localization.Loc.T("Options.Admin.ProtectionNotChanged"));
            Frame.IsPro = IsPro;
            // The nav strip's "scan" entry opens the home screen, and every nav click starts a
            // fresh history.
            Frame.NavigateCommand = new DelegateCommand<string>(k => Go(k == "scan" ? "home" : k, clearBack: true));
            Frame.ScanCommand = new DelegateCommand(StartScanFromHome);
            Frame.ManualCommand = new DelegateCommand(() => Go("manual", clearBack: false));
            // The event can be raised off the UI thread, so the frame update is marshalled through
            // Run.
            Services.Utils.ScanRecord.ScanCompleted += t => Run(() => Frame.LastScan = t);
            Frame.UpgradeCommand = new DelegateCommand(Upgrade);
            Frame.HelpCommand = new DelegateCommand(ToggleHelpMenu);
            Frame.MinimizeCommand = new DelegateCommand(() => { var w = Application.Current?.MainWindow; if (w != null) w.WindowState = WindowState.Minimized; });
            Frame.MaximizeCommand = new DelegateCommand(() => { var w = Application.Current?.MainWindow; if (w != null) w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; });
            Frame.CloseCommand = new DelegateCommand(() => Application.Current?.MainWindow?.Close());
            Frame.ProSummaryCommand = new DelegateCommand(() => Go("options:history"));
            if (_shell != null) _shell.PropertyChanged += ShellChanged;   // old nav links delegate to us
            Services.Utils.LicenseState.Changed += pro => Run(() => OnLicenseChanged(pro));
            // A server flag flip takes effect on the open screen now.
            Services.FeatureFlags.Changed += () => Run(() => { if (Current != null) Go(Current.Key, push: false); });
            // Language changes swap the labels in place on the screen currently open.
            Services.Localization.Loc.LanguageChanged += () => Run(() =>
            {
                RefreshStatus();
                if (Current != null) Go(Current.Key, push: false);
            });
            // Dark/Light toggle: redraw the status strip and the open screen so the flip shows at once.
            FennoLin.Views.NewUi.Palette.Changed += () => Run(() =>
            {
                RefreshStatus();
                if (Current != null) Go(Current.Key, push: false);
            });

            // Background feature-flag refresh, repeated hourly while we run.
            bool safe = _shell != null && !StartupGuard.SafeMode;           // Safe Mode: no watchers/timers
            // The first flag refresh runs on the thread pool so start-up does not wait for it.
            if (safe) Task.Run(() => Services.FeatureFlags.Refresh());
            if (safe && _ui != null)
            {
                // A started DispatcherTimer stays referenced by its dispatcher, so the local
                // variable is enough to keep it ticking; its Tick runs on the UI thread and hands
                // the refresh to the thread pool.
                var flagTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(1) };
                flagTimer.Tick += (s, e) => Task.Run(() => Services.FeatureFlags.Refresh());
                flagTimer.Start();
            }

            // Background detection monitors.
            if (safe && _ui != null)
                new BackgroundMonitors(_ui, k => {
                    // Monitor requests map as follows: "scan" starts a scan, keys beginning with
                    // "extensions" open that tab, and anything else is opened as a screen key.
                    if (k == "scan") StartScan(null);
                    else if (k.StartsWith("extensions")) ShowExtensionsTab(k);
                    else Go(k);
                }) { IsPro = () => IsPro,
                     ModeOn = () => Run(() => { if (Application.Current?.MainWindow is Window mw) ReleaseUiIfAway(mw); }) }.Start();
            // Safe Mode: put back what this app's own modes left behind in a previous run.
            if (_shell != null && StartupGuard.SafeMode)
                Task.Run(() => { try { new Services.Modes.ModesService().RestoreLeftovers(); }
                                 catch (Exception ex) { Log("[modes] restore", ex); } });
            // ApplicationIdle priority defers the watch until the dispatcher has finished its
            // pending higher-priority work.
            if (safe && _ui != null)
                _ui.BeginInvoke((Action)WatchMinimizedInMode, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            if (safe) Services.PcHealth.PerfSampler.Start();

            if (safe) StartDefinitionsSchedule();

            if (safe) StartWarmUp(8000);

            // Both run in every mode, including Safe Mode and when there is no shell.
            HookScan(); StartI18nQuality();

            // Home is opened first, so a start-screen argument below replaces it and leaves "home"
            // on the back stack.
            Go("home");
            // Command line from Explorer's right-click: a file to shred or a program to uninstall.
            try
            {
                var sp = App.APP_PARAMS;
                if (sp != null)
                {
                    // The file is only queued; the home screen stays open until the shredder is
                    // opened.
                    if (!string.IsNullOrEmpty(sp.FileToShred)) AddShredFile(sp.FileToShred);
                    if (!string.IsNullOrEmpty(sp.UninstallFilePath)) SetUninstallTarget(sp.UninstallFilePath);
                }
            }
            catch (Exception ex) { Log("[Start] right-click file", ex); }
            // A launch with a screen arg lands there.
            try
            {
                // GetCommandLineArgs puts the executable path first, so Skip(1) passes only the
                // real arguments.
                var arg = Services.IPC.StartScreen.ForArgs(Environment.GetCommandLineArgs().Skip(1).ToArray());
                if (arg != null) Go(arg);
            }
            catch (Exception) { }
            // Old-UI tab requests delegate here so one Shell drives both interfaces.
            if (_shell != null) ShellViewModel.ScreenRequested += OnScreenRequested;
            if (_shell != null) ShellViewModel.ToolRequested += OnToolRequested;   // one Shell drives both interfaces
            // The banner is built only for a Safe Mode start with a shell.
            if (_shell != null && StartupGuard.SafeMode) SafeBanner = BuildSafeBanner();
            if (safe) StartUpdateNotice();
            if (safe) StartAdminHealth();
            // Starts in every mode, unlike the Pro-ended and checkout checks next to it, which
            // need the safe flag.
            StartLicenseWatch();
            if (safe) StartProEnded();
            if (safe) StartPaidCheckoutPickup();
            StartProDefaults();
            if (_shell != null) ProUpgrade.Log = m => Log(m, null);
            RefreshHome();
        }

        /// <summary>
        /// Handles a file handed over while the app is already running, always on the UI thread:
        /// "shred" queues the file and opens the shredder with a cleared history, while "uninstall"
        /// only sets the search term and leaves the current screen. "scan" starts a scan ("silent"
        /// keeps it out of sight) or shows the one running; "scanfolder" starts the spyware scan the
        /// shell pointed at the folder. Other kinds do nothing, and failures are logged, not thrown.
        /// </summary>
        void OnToolRequested(string kind, string value)
        {
            Run(() =>
            {
                try
                {
                    if (kind == "shred") { AddShredFile(value); Go("fileshredder", clearBack: true); }
                    else if (kind == "uninstall") SetUninstallTarget(value);
                    else if (kind == "scan" && !_silent && (_cleaning || _scan?.IsScanningInProgress == true)) Go(ScanScreenNow(), clearBack: true);
                    else if (kind == "scan") StartScan(null, value == "silent", null);
                    else if (kind == "scanfolder") StartScan(new HashSet<string> { "spyware" });
                }
                catch (Exception ex) { Log("[Start] right-click " + kind, ex); }
            });
        }

        /// <summary>
        /// Blank paths are ignored; whitespace and then quotes are stripped, so  "C:\a.txt"
        /// becomes C:\a.txt, and a path already queued in any letter case is not added twice.
        /// </summary>
        void AddShredFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            path = path.Trim().Trim('"');
            if (_shredFiles == null) _shredFiles = new List<string>();
            if (!_shredFiles.Contains(path, StringComparer.OrdinalIgnoreCase)) _shredFiles.Add(path);
        }

        /// <summary>
        /// When the service is unavailable or no installed program matches the file, the search
        /// term becomes null; the last uninstall state is reset either way.
        /// </summary>
        void SetUninstallTarget(string path)
        {
            var uninstaller = Get<Services.Interfaces.Uninstaller.IUninstallerService>();
            var app = uninstaller == null ? null
                : Services.Uninstaller.UninstallTarget.Find(path, uninstaller.GetInstalledApps(), null);
            _uninstallerSearch = app?.Name;
            _uninstallLast = null;
            // A null exception means this goes to the trace output only.
            Log("[Start] right-click uninstall: " + (app == null ? "no installed program found for the file" : "found " + app.Name), null);
        }

        /// <summary>
        /// Runs on the UI thread; an empty key opens home, and every request starts a fresh
        /// history.
        /// </summary>
        void OnScreenRequested(string key)
        {
            Run(() =>
            {
                // A running task keeps its progress screen when the window is brought forward.
                if (Current?.Screen is ScanningViewModel)
                {
                    Log("[Start] brought to front during a running task: stays on its progress screen", null);
                    return;
                }
                Go(string.IsNullOrEmpty(key) ? "home" : key, clearBack: true);
            });
        }

        void ShellChanged(object s, PropertyChangedEventArgs e)
        {
            // Each tab reacts only when its flag turns true, so deselection notifications are
            // ignored.
            switch (e.PropertyName)
            {
                case "IsHomeTabSelected":
                    if (_shell.IsHomeTabSelected) Run(() => Go("home", clearBack: true));
                    break;
                case "IsScanTabSelected":
                    if (_shell.IsScanTabSelected) Run(() => Go(ScanScreenNow(), clearBack: true));
                    break;
                case "IsSettingsTabSelected":
                    if (_shell.IsSettingsTabSelected) Run(() => Go("options:settings", clearBack: true));
                    break;
                case "IsUpdateTabSelected":
                    if (_shell.IsUpdateTabSelected) Run(() => Go("options:update", clearBack: true));
                    break;
                case "IsTuneupTabSelected":
                    if (_shell.IsTuneupTabSelected) Run(() => Go("tuneup", clearBack: true));
                    break;
                case "IsToolsTabSelected":
                    if (_shell.IsToolsTabSelected) Run(() => Go("secure", clearBack: true));
                    break;
                case "IsOptimizerTabSelected":
                    // Unlike the other tabs this always defers through BeginInvoke, so the
                    // services-popup flag is read later, after the current work completes; with no
                    // dispatcher nothing opens.
                    if (_shell.IsOptimizerTabSelected)
                        _ui?.BeginInvoke(new Action(() =>
                            Go(_shell.StartupOptimizerVM?.IsServicesPopup ?? false ? "optimize:services" : "optimize", clearBack: true)));
                    break;
            }
        }

        #region Screen host (nav-style headers + back stack)

        /// <summary>
        /// A new command is created on each read.
        /// </summary>
        public ICommand BackCommand => new DelegateCommand(Back);

        public void Back()
        {
            // Going back never pushes, so repeated Back walks the stack down to empty and then
            // stays on home.
            if (_back.Count > 0) Go(_back.Pop(), push: false);
            else Go("home", push: false);
        }

        public ICommand OpenCommand => new DelegateCommand<string>(k => Go(k));

        /// <summary>
        /// Empty keys are ignored; keys are "root" or "root:arg", for example "options:update".
        /// </summary>
        public void Go(string key, bool push = true, bool clearBack = false)
        {
            if (string.IsNullOrEmpty(key)) return;
            // A running scan re-entering its own progress screen keeps the live view model.
            if (key == "scanning" && Current != null && Current.Key == "scanning" && _scanVm != null
                && ReferenceEquals(Current.Screen, _scanVm) && !clearBack) return;
            // Uses the key as requested, before redirects.
            NoteRebuild(key);
            var sw = Stopwatch.StartNew();
            Services.Utils.Telemetry.ScreenOpening(key);
            _navGen++;
            // The local redirect runs before the subscription-tab redirect, and history, nav and
            // build all use the final key.
            key = RedirectKey(key);
            key = Services.Utils.SubscriptionTab.RedirectKey(key);
            if (clearBack) _back.Clear();
            else if (push && Current != null && Current.Key != key && !IsTransient(Current.Key)) _back.Push(Current.Key);

            string root = key.Split(':')[0];
            if (root == "scanning")
            {
                var w = Application.Current?.MainWindow;
                // Foreground work is released only when the window is actually visible and not
                // minimized.
                if (w != null && w.IsVisible && w.WindowState != WindowState.Minimized)
                    Services.Utils.BackgroundWork.ReleaseToForeground();
            }
            // Roots without a nav entry highlight "scan".
            ActiveNav = NavOf.TryGetValue(root, out var nav) ? nav : "scan";
            // Only roots listed in FeatureOf can be off; the screen is still built, and OffText
            // prefers the Safe Mode wording over the generic "feature off" text.
            bool off = FeatureOf.TryGetValue(root, out var feature) && !Services.FeatureFlags.IsOn(feature);
            // The strings asked for from here on are the ones this screen shows.
            Loc.StartNote();
            var holder = new ScreenHolder
            {
                Key = key,
                Off = off,
                OffText = off
                    ? SafeModeOffText(feature) ?? Loc.F("Home.Frame.FeatureOff", Services.FeatureFlags.NameOf(feature))
                    : null
            };
            // On failure the home frame is shown with a notice, but the holder keeps the requested
            // key, so a later refresh retries that screen.
            try { holder.Screen = Build(key, holder); }
            catch (Exception ex)
            {
                Log("[NewUi] " + key + " failed", ex);
                holder.Screen = Build("home", holder);
                holder.Notice = Loc.T("Home.Frame.OpenFailed");
            }
            Current = holder;
            // Only the home root reloads the month summary, last-scan time and status strip.
            if (root == "home") RefreshHome();
            Services.Utils.Telemetry.ScreenShown(key, sw);
        }

        /// <summary>
        /// Keeping "scanning" out of history means Back from results skips the progress screen.
        /// </summary>
        static bool IsTransient(string key) => key == "scanning";

        /// <summary>Reports a screen that is rebuilt more than a few times within one second.</summary>
        void NoteRebuild(string key)
        {
            const int limit = 4;
            string root = key.Split(':')[0];
            var now = DateTime.UtcNow;
            // The one-second window is counted from its first call, not sliding; a new root or an
            // older window starts the count again.
            if (root != _rebuildKey || now - _rebuildWindow > TimeSpan.FromSeconds(1))
            {
                _rebuildKey = root;
                _rebuildCount = 0;
                _rebuildWindow = now;
            }
            // Example: a fifth "tuneup" build within a second makes the count 5, over the limit of
            // 4, and is reported; a sixth returns because the root is already in the reported set.
            if (++_rebuildCount <= limit || !_rebuildReported.Add(root)) return;
            string caller = "";
            try
            {
                // Skipping two frames leaves out this method and its caller, then up to six
                // callers are joined; any failure leaves the caller text empty.
                caller = string.Join(" < ", new StackTrace(2, false).GetFrames().Take(6)
                    .Select(f => f.GetMethod()?.DeclaringType?.Name + "." + f.GetMethod()?.Name));
            }
            catch (Exception) { }
            Log("[NewUi] screen '" + root + "' rebuilt more than " + limit + " times in a second; called from " + caller, null);
            Services.Utils.Telemetry.Event("screen_rebuild_loop",
                "Screen '" + root + "' rebuilt more than " + limit + " times per second",
                new Dictionary<string, string> { { "screen", root }, { "caller", caller } }, root);
        }

        object Build(string key, ScreenHolder h)
        {
            var parts = key.Split(':');
            // Only the first segment after the root becomes arg; "account", "gethelp" and
            // "translationreport" take rest, all later segments rejoined, so "account:a:b" passes "a:b".
            string arg = parts.Length > 1 ? parts[1] : null;
            string rest = parts.Length > 1 ? string.Join(":", parts.Skip(1)) : null;
            switch (parts[0])
            {
                case "home": return Frame;
                case "manual": return BuildManual();
                // The scanning view model is created once and reused, so re-entering keeps live
                // progress.
                case "scanning": return _scanVm ?? (_scanVm = NewScanningVm());
                case "results": return BuildResults();
                case "detail": return BuildDetail(arg ?? "");
                case "dlls": return BuildDlls();
                case "programs": return BuildProgramIssues(arg ?? "");
                case SoftwareUpdatesKey: return BuildSoftwareUpdates();
                case "complete": return BuildComplete();
                case "removed": return BuildRemoved(arg);
                case "rescan":
                    // The scan is queued to start after this navigation finishes, and the home
                    // frame is shown meanwhile.
                    _ui?.BeginInvoke(new Action(StartScanFromHome));
                    return Frame;
                case "tuneup": return BuildTuneup();
                case "secure": return BuildSecure();
                case "optimize": return BuildOptimizeScreen(arg, h);
                case "bgapps": return BuildBgApps();
                case "modes": return BuildModes();
                case "mode": return BuildModeDetail(arg ?? "");
                case "diskhealth": return Loading(h, BuildDiskHealth);
                case "dupfinder": return BuildDupFinder();
                case "uninstaller": return Loading(h, BuildUninstaller);
                case "bloatware": return Loading(h, BuildBloatware);
                case "mypc": return Loading(h, BuildMyPc);
                case "filerecovery": return BuildFileRecovery();
                case "repair": return Loading(h, BuildRepair);
                case "blocker": return BuildBlocker();
                case "ransomware": return BuildRansomware();
                case "antitrack": return BuildAntiTrack();
                case "fileshredder": return BuildFileShredder();
                case "driveshredder": return BuildDriveShredder();
                case "processmon": return Loading(h, BuildProcessMon);
                case "sysreport": return Loading(h, BuildSysReport);
                case "notifications": return Loading(h, BuildNotifications);
                case "camera": return Loading(h, BuildCamera);
                case NetMonKey: return Loading(h, BuildNetMon);
                case SecretsKey: return BuildSecrets();
                case GameReportKey: return Loading(h, BuildGameReport);
                case "account":
                    return Loading(h, () => BuildAccount(rest));
                case "options": return BuildOptions(arg ?? "subscription");
                case "gethelp": return BuildGetHelp(rest);
                case "translationreport": return BuildTranslationReport(rest);
                // Unknown roots show the home frame rather than failing.
                default: return Frame;
            }
        }

        /// <summary>Shows a "checking" placeholder while the screen is built in the background; the
        /// result replaces it only if the user is still on that screen.</summary>
        object Loading(ScreenHolder h, Func<object> build)
        {
            // Returned at once as the holder's screen while the build runs on the thread pool; a
            // failing build becomes a "load failed" placeholder.
            var placeholder = new LoadingViewModel { Text = Loc.T("Common.Checking") };
            Task.Run(() =>
            {
                object vm;
                try { vm = build(); }
                catch (Exception ex)
                {
                    Log("[NewUi] load " + h.Key + " failed", ex);
                    vm = new LoadingViewModel { Text = Loc.T("Common.LoadFailed") };
                }
                Run(() =>
                {
                    // Any later navigation or refresh creates a new holder, so a result for a
                    // screen the user has left is dropped.
                    if (!ReferenceEquals(Current, h)) return;
                    // A fresh holder copying the old fields is published, so a late completion for
                    // the old holder also fails the check above.
                    Current = new ScreenHolder { Key = h.Key, Off = h.Off, OffText = h.OffText, Notice = h.Notice, Screen = vm };
                });
            });
            return placeholder;
        }

        void Refresh()
        {
            // Rebuilds the open screen in place without adding history.
            if (Current != null) Go(Current.Key, push: false);
        }

        void RefreshIf(string key)
        {
            // Matches the full key, so "options:update" is not refreshed while "options:settings"
            // is open.
            if (Current != null && Current.Key == key) Go(key, push: false);
        }

        #endregion

        static void Log(string what, Exception ex)
        {
            // Every call writes to the trace output, even without an exception.
            try { Trace.WriteLine(what + ": " + ex); }
            catch (Exception) { }
            // Only calls with an exception reach the error log, and any logging failure is
            // swallowed.
            if (ex == null) return;
            try { new Services.Infrastructure.LoggerNLog().Error("[NewUi] " + what + ": " + ex); }
            catch (Exception) { }
        }

        static void OpenUrl(string url, string place = null)
        {
            // The link is built by AppLink with the place tag, and shell execution opens it in the
            // default handler; failures are ignored.
            try { Process.Start(new ProcessStartInfo(Services.Utils.AppLink.Build(url, place, null)) { UseShellExecute = true }); }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns true only for Yes; closing the box counts as No.
        /// </summary>
        static bool Confirm(string text, string title = "DraleRel") =>
            MessageBox.Show(Application.Current?.MainWindow, text, title, MessageBoxButton.YesNo, MessageBoxImage.Question,
                MessageBoxResult.None, Rtl.MessageBoxOptions) == MessageBoxResult.Yes;

        static void Tell(string text) =>
            MessageBox.Show(Application.Current?.MainWindow, text, "DraleRel", MessageBoxButton.OK, MessageBoxImage.Information,
                MessageBoxResult.None, Rtl.MessageBoxOptions);

        /// <summary>Reloads the home frame's month summary (Pro) and last-scan time off the UI thread.</summary>
        void RefreshHome()
        {
            // Both reads run off the UI thread and fail independently, leaving null, then are
            // applied together on the UI thread; the month line also needs Pro and the
            // "prosummary" flag.
            Task.Run(() =>
            {
                string line = null;
                DateTime? last = null;
                try { if (IsPro && Services.FeatureFlags.IsOn("prosummary")) line = Services.Utils.ActivityLog.MonthLine(); }
                catch (Exception) { }
                try { last = Services.Utils.ScanRecord.Last(); }
                catch (Exception) { }
                Run(() =>
                {
                    Frame.ProSummary = line;
                    Frame.LastScan = last;
                });
            });
            // Runs at once, without waiting for the background reads above.
            RefreshStatus();
        }

        Services.Utils.ProtectionStatus.Inputs RealStatusInputs(bool pro)
        {
            // Three blocker signals are kept apart: the saved setting, the server kill-switch flag
            // and whether the service is running; the licence check is only evaluated for Pro.
            var blocker = new Services.Blocker.BlockerStore(null);
            return new Services.Utils.ProtectionStatus.Inputs
            {
                IsPro = pro,
                LicenseUnverified = pro && new Services.SubscriptionUtils().LicenseCheckFailingLong(),
                BlockerSettingOn = blocker.LoadSettings().Enabled,
                BlockerKillSwitchOn = Services.FeatureFlags.IsOn("blocker"),
                BlockerServiceRunning = Services.Blocker.BlockerStatus.Running(null),
                Definitions = Services.Utils.DefinitionsHealth.Load()
            };
        }
    }
}
