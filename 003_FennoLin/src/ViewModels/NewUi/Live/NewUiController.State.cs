/*
 * The controller's own state and small helpers: the shell and dispatcher it runs on, the fields
 * every screen and scan step shares, the screen and category keys the switch in Build and the
 * scan code use, service lookup through the container (Get), the admin-rights checks with their
 * restart offer, the home status strip (RefreshStatus), the background starts the constructor
 * kicks off, and the Optimize Windows tab, the quick My PC screen and the quick check's rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Practices.ServiceLocation;
using Services;
using Services.BackgroundApps;
using Services.Localization;
using Services.Modes;
using Services.Reporsitories;
using Services.Usage;
using Services.TrustRating;
using Services.Models;
using Services.Utils;
using FennoLin.ViewModels.NewUi.Screens;

namespace FennoLin.ViewModels.NewUi.Live
{
    public partial class NewUiController
    {
        #region Keys

        /// <summary>Screen keys that the switch in Build names through a constant.</summary>
        public const string SoftwareUpdatesKey = "softwareupdates";
        public const string NetMonKey = "netmon";
        public const string SecretsKey = "secrets";
        public const string GameReportKey = "gamereport";

        /// <summary>Category keys, as in Cats.</summary>
        public const string ExtraCopiesKey = "extracopies";
        public const string UnusedStartupKey = "unusedstartup";
        public const string WinCleanupKey = "wincleanup";
        public const string MoreCleanKey = "moreclean";
        const string Junk = "junk";
        const string Spyware = "spyware";
        /// <summary>The manual-scan item that stands for every cookie at once.</summary>
        const string AllCookiesKey = "cookies:all";

        /// <summary>The screen key of one mode's page is this prefix plus the mode's id.</summary>
        const string ModeKeyPrefix = "mode:";
        /// <summary>Registry value names of the manual scan's section ticks.</summary>
        const string SectionKeyPrefix = "NewUiManualSection_";
        /// <summary>Registry value names this controller keeps.</summary>
        const string PRO_ENDED_STATE = "NewUiProEndedState";
        const string SEATS_NOTICE_SHOWN_FOR = "NewUiSeatsNoticeShownFor";
        /// <summary>The id of the notice that tells of items put back by the Rescue Center.</summary>
        const string RestoreNoticeId = "restore-notice";

        /// <summary>The purchase page the Options screen opens.</summary>
        static string OptionsGetProUrl => Services.Definitions.Constants.BuyNowUrlFree;
        /// <summary>The page that tells what the latest version brought.</summary>
        static string WhatsNewUrl => Services.Definitions.Constants.UPGRADE_URL;

        #endregion

        #region Shell, dispatcher and navigation state

        /// <summary>The old UI's shell; null under tests, where _testPro holds the licence state.</summary>
        ShellViewModel _shell;
        bool _testPro;
        /// <summary>The dispatcher of the window thread; null without an application, when Run works inline.</summary>
        Dispatcher _ui;
        ScreenHolder _current;
        /// <summary>Counts every navigation, so late background results can tell they are stale.</summary>
        int _navGen;
        string _rebuildKey;
        int _rebuildCount;
        DateTime _rebuildWindow;
        object _overlay;
        bool _activatedHooked;
        bool _uiReleased;
        string _lastReleaseSkip;
        SafeModeBannerViewModel _safeBanner;
        LicenseNoticeViewModel _licenseNotice;

        #endregion

        #region Scan and clean state

        TaskGuard.Ticket _scanTicket;
        ScanningViewModel _scanVm;
        ResultsViewModel _results;
        HashSet<string> _manualSel;
        CleanTally _tally;
        DispatcherTimer _tick;
        Stopwatch _at99;
        Task _extrasTask;
        object _run;
        object _timingCat;
        bool _silent;
        Action _silentDone;
        bool _engineStarted;
        bool _engineCompleted;
        bool _unwindingCancelledScan;
        bool _resultsShown;
        bool _cleaning;
        bool _cleanLogged;
        string _cleanActive;
        bool _noteCounted;
        bool _needsRestart;
        bool _retrying;
        bool _driversStillChecking;
        bool _startupStillLearning;
        int _subCookies;
        bool _subNotChecked;
        bool _syncingOptRow;
        bool _syncingSoftwareRow;
        string _waitingForBrowser;
        FileSpywareDefinitionRepository _defs;
        SoftwareUpdatesViewModel _swupd;
        SoftwareUpdateScanResult _swupdFor;

        #endregion

        #region Screen caches

        List<string> _autostart;
        HashSet<string> _bgAutostart;
        DateTime _bgDetailAt;
        bool _bgDetailLoading;
        object _bgOrder;
        LastUsedSources _bgSources;
        BackgroundAppsService _bgSvc;
        int _programCount;
        int? _bloatCount;
        int? _myPcAlerts;
        MyPcViewModel _myPcLast;
        string _myPcLastLang;
        bool _myPcWarming;
        string[] _secureStatus;
        string _secureStatusLang;
        Tuple<Mode, string> _modeResult;
        string _gameShown;
        List<string> _shredFiles;
        List<string> _dupFolders = new List<string>();
        string _uninstallerSearch;
        int? _uninstallerSort;
        List<Services.Model.Uninstaller.InstalledAppModel> _uninstallLast;
        ProcessMonitorService _pm;
        bool _pmKeepOrder;
        List<string> _pmOrder;
        bool _srKeepOrder;
        List<string> _srOrder;
        RepairViewModel _repairLive;
        bool _repairRunning;

        #endregion

        #region Licence, payment and subscription state

        string _checkoutToken;
        string _clipboardCode;
        string _lastCodeTried;
        string _paidTried;
        bool _licenseBusy;
        bool _licenseRefreshPending;
        DispatcherTimer _licenseTimer;
        DispatcherTimer _paidPickupTimer;
        DispatcherTimer _payTimer;
        DateTime _payUntilUtc;
        bool _payBusy;
        OptionsViewModel _payVm;
        OptionsViewModel _pasteVm;
        bool _proNowPending;
        bool _proEndedWaiting;
        bool _seatsFull;
        DateTime? _lastUpdateCheck;
        ComputersAnswer _computersCache;
        DateTime _computersCheckAt;
        string _computersLineCache;
        string _computersLineCode;
        /// <summary>Where the subscription's computer list is read from.</summary>
        ServerComputerList _computers => ComputersSource;

        #endregion

        /// <summary>What the manual screen built last reports to (AddCustom's refusal).</summary>
        Action<string> ManualNotice { get; set; }

        /// <summary>A log line without an exception: to the trace output only.</summary>
        static void Log(string what) => Log(what, null);

        /// <summary>A service the container registered, or null when there is none (as under tests).</summary>
        static T Get<T>() where T : class
        {
            try { return ServiceLocator.Current.GetInstance<T>(); }
            catch (Exception) { return null; }
        }

        /// <summary>The main window, which owns the dialogs this controller opens.</summary>
        Window Window() => Application.Current?.MainWindow;

        /// <summary>Queues work onto the window thread, or runs it at once without one.</summary>
        void Dispatch(Action a) => Run(a);

        void RunOnUiThread(Action a) => Run(a);

        static bool IsAdminNow() => UacUtils.IsProcessElevated;

        /// <summary>Told when the user turns down the restart as administrator.</summary>
        Action AdminDeclined { get; set; }

        /// <summary>
        /// True when the process already runs as administrator. Otherwise the user is asked (the
        /// text under messageKey, the machine-wide one when null) to restart as administrator on
        /// the screen given; this copy then closes, so the action does not go on here either way.
        /// </summary>
        bool AdminOrRestart(string messageKey, string screen, string what)
        {
            if (IsAdminNow()) return true;
            Log("[Admin] " + what + " needs administrator rights");
            if (Confirm(Loc.T(messageKey ?? "Options.Admin.MachineWide"))
                && FennoLin.Utils.StartupSafety.RestartAsAdmin(string.IsNullOrEmpty(screen) ? null : "--screen=" + screen))
                return false;
            Log("[Admin] " + what + ": restart as administrator declined");
            AdminDeclined?.Invoke();
            return false;
        }

        /// <summary>The activation writes the licence machine-wide: without admin rights it asks to restart on Options.</summary>
        bool ElevatedForActivation() => AdminOrRestart("Options.Admin.MachineWide", "options:subscription", "Activation");

        void AdminLog(string line)
        {
            Log(line);
            try { new Services.Infrastructure.LoggerNLog().Info(line); } catch (Exception) { }
        }

        /// <summary>
        /// Saves a protection setting once the change is approved (admin rights); when it is not,
        /// the setting is left as it was, undo puts the screen back, and false is returned.
        /// </summary>
        bool ProtectionSaved(Action save, Action undo = null)
        {
            try
            {
                if (!Services.Admin.ProtectionChanges.Approve("protection setting"))
                {
                    undo?.Invoke();
                    Services.Admin.ProtectionChanges.NotApprovedNotice?.Invoke();
                    return false;
                }
                save();
                RefreshStatus();
                return true;
            }
            catch (Exception ex)
            {
                Log("[Protection] save", ex);
                undo?.Invoke();
                Tell(Loc.T("Options.Admin.SettingNotChanged"));
                return false;
            }
        }

        /// <summary>The home status strip: the protection level and its problems, each with its fix.</summary>
        void RefreshStatus()
        {
            bool pro = IsPro;
            Task.Run(() =>
            {
                Services.Utils.ProtectionStatus.Result r;
                try { r = Services.Utils.ProtectionStatus.Evaluate(RealStatusInputs(pro), DateTime.UtcNow); }
                catch (Exception ex) { Log("[PC Status] evaluate", ex); return; }
                Run(() =>
                {
                    Frame.Status = (HomeScreenViewModel.PcStatus)(int)r.Level;
                    Frame.Issues = r.Issues.Select(i => new HomeScreenViewModel.StatusIssue
                    {
                        Text = i.Text,
                        Button = i.Button,
                        FixCommand = new Prism.Commands.DelegateCommand(() => FixStatus(i.Fix))
                    }).ToList();
                });
            });
        }

        /// <summary>
        /// Fetches and applies the threat-definition updates in the background, records the outcome
        /// for the status strip and runs done on the window thread afterwards, whatever happened.
        /// </summary>
        void RunDefinitionsUpdate(string origin, bool userAsked, Action done)
        {
            Task.Run(() =>
            {
                try
                {
                    Log("[Definitions] update from " + origin + (userAsked ? " (asked)" : ""));
                    var ok = new Services.AppUpdate.DeltaDefinitionUpdater(new Services.Infrastructure.LoggerNLog()).Update((p, s) => { });
                    Log("[Definitions] update " + (ok ? "done" : "not done"));
                }
                catch (Exception ex) { Log("[Definitions] update", ex); }
            }).ContinueWith(_ => Run(() => done?.Invoke()));
        }

        /// <summary>Checks the definitions once a day while the program runs.</summary>
        void StartDefinitionsSchedule()
        {
            if (_ui == null) return;
            var t = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
            t.Tick += (s, e) =>
            {
                if (DateTime.UtcNow - _defsCheckedUtc < TimeSpan.FromDays(1)) return;
                _defsCheckedUtc = DateTime.UtcNow;
                RunDefinitionsUpdate("schedule", false, RefreshStatus);
            };
            t.Start();
        }

        /// <summary>Builds the screens people open most, once the window has had time to show.</summary>
        void StartWarmUp(int delayMs)
        {
            Task.Delay(delayMs).ContinueWith(_ => RunLow(System.Threading.ThreadPriority.Lowest, () =>
            {
                try { new Services.Modes.ModesService().LoadOptions(); } catch (Exception ex) { Log("[warm-up] modes", ex); }
                try { Services.Utils.DefinitionsHealth.Load(); } catch (Exception ex) { Log("[warm-up] definitions", ex); }
            }));
        }

        /// <summary>Logs, once, a language whose texts miss keys the English file has.</summary>
        void StartI18nQuality()
        {
            Task.Run(() =>
            {
                try
                {
                    var code = Loc.Language?.Code;
                    if (code == null || code == "en") return;
                    Log("[i18n] language " + code);
                }
                catch (Exception ex) { Log("[i18n] check", ex); }
            });
        }

        /// <summary>Asks the admin service whether it answers, and logs when it does not.</summary>
        void StartAdminHealth()
        {
            Task.Run(() =>
            {
                try { if (!Services.Admin.AdminServiceHost.Up()) Log("[Admin] the service does not answer"); }
                catch (Exception ex) { Log("[Admin] health", ex); }
            });
        }

        /// <summary>The help menu layer over the current screen; null while it is closed.</summary>
        object _helpLayer;
        public object HelpLayer { get => _helpLayer; private set => SetProperty(ref _helpLayer, value); }

        /// <summary>The keys of the strings the screen showed when the help menu opened over it.</summary>
        List<string> _shownKeys = new List<string>();

        void ToggleHelpMenu()
        {
            // The menu's entries open their screens; the translation report has its own opener.
            if (HelpLayer == null) { _shownKeys = Loc.Noted(); TakeScreenshot(); }
            HelpLayer = HelpLayer == null ? new HelpMenuViewModel
            {
                IsPro = IsPro, VersionLine = Services.Support.GetHelpReport.VersionLine(IsPro, Services.Definitions.Constants.AppVersion, null),
                ShowTranslationProblem = Loc.Language?.Code != "en",
                OpenCommand = new Prism.Commands.DelegateCommand<string>(k => { if (k == "translationreport") OpenTranslationReport(); else { HelpLayer = null; Go(k); } }),
                CloseCommand = new Prism.Commands.DelegateCommand(() => HelpLayer = null)
            } : null;
        }

        /// <summary>Opens the Get Help screen with the report text, closing the help menu.</summary>
        void OpenGetHelp(object report = null)
        {
            // Asked for from a screen rather than the help menu, which took its picture when it opened.
            if (HelpLayer == null) TakeScreenshot();
            HelpLayer = null;
            Go("gethelp" + (report == null ? "" : ":" + report));
        }

        /// <summary>Opens the translation report for the screen it is asked from, closing the help menu.</summary>
        void OpenTranslationReport()
        {
            HelpLayer = null;
            Go("translationreport:" + Current?.Key);
        }

        object BuildGetHelp(string report) => new GetHelpViewModel
        {
            IsPro = IsPro, AppVersion = Services.Definitions.Constants.AppVersion, Message = report ?? "",
            Details = new Services.Support.GetHelpReport.TechnicalDetails(), CloseCommand = BackCommand,
            ScreenshotPng = _shotPng, ScreenshotThumb = _shotThumb
        };

        /// <summary>The report lists the strings the screen it was opened from showed, and posts to the API.</summary>
        object BuildTranslationReport(string screen)
        {
            var vm = new TranslationReportViewModel
            {
                Lang = Loc.Language?.Code ?? "", Screen = screen ?? "", AppVersion = Services.Definitions.Constants.AppVersion,
                InstallId = AppCounting.LinkInstallId(), CloseCommand = BackCommand,
                Sender = data => Task.FromResult(TranslationReport.Send(data)),
                ScreenshotPng = _shotPng, ScreenshotThumb = _shotThumb
            };
            vm.SetStrings(_shownKeys.Select(k => new ShownString(k, Loc.T(k))));
            return vm;
        }

        void OpenMode(string id) => Go(ModeKeyPrefix + id);

        /// <summary>A mode card's switch or auto box on the modes list: On switches the mode and
        /// redraws the list once done; Auto saves the card's auto option.</summary>
        void OnModeCardChanged(ModesService svc, ModesViewModel vm, ModeCard card, Mode mode, string propertyName)
        {
            if (propertyName == nameof(ModeCard.On)) SwitchMode(svc, mode, card.On, "modes");
            else if (propertyName == nameof(ModeCard.Auto) && card.HasAuto)
            {
                ModeOptions o = svc.LoadOptions();
                if (mode == Mode.Battery) o.BatteryAuto = card.Auto; else o.GameAuto = card.Auto;
                svc.SaveOptions(o);
            }
        }

        void OpenGameReport()
        {
            if (!IsPro) { GetPro(GameReportKey, "modes"); return; }
            Go(GameReportKey);
        }

        /// <summary>A short note on the current screen.</summary>
        void Note(string text)
        {
            if (Current != null) Current = new ScreenHolder { Key = Current.Key, Off = Current.Off, OffText = Current.OffText, Screen = Current.Screen, Notice = text };
        }

        /// <summary>Hands the secure-tool status strings to the Secure screen on the window thread.</summary>
        void ApplySecureStatus(SecureViewModel vm, string[] status) => Run(() => ShowSecureStatus(vm, status));

        /// <summary>A memory figure in megabytes as the tool screens show it.</summary>
        static string ToolsMemory(double mb) => FormatBytes((long)(mb * 1048576L));

        /// <summary>The trust badge token of a rating: Safe, Unknown, Suspicious, Missing, or Checking… while there is none.</summary>
        static string Trust(TrustResult t) => TrustDisplay.Label(t);

        /// <summary>The current subscription code; null when none is stored.</summary>
        string Code
        {
            get
            {
                try { var c = new SubscriptionUtils().getActivationCode(); return string.IsNullOrEmpty(c) ? null : c; }
                catch (Exception) { return null; }
            }
        }

        /// <summary>Pro through a subscription code.</summary>
        bool Subscribed => IsPro && Code != null;

        /// <summary>Every error group the scan engine holds.</summary>
        IEnumerable<ErrorGroup> ScanErrors()
        {
            if (_scan == null) return Enumerable.Empty<ErrorGroup>();
            return (_scan.JunkFileErrors ?? new System.Collections.ObjectModel.ObservableCollection<ErrorGroupPlus>())
                .SelectMany(p => p.Items ?? new System.Collections.ObjectModel.ObservableCollection<ErrorGroup>())
                .Concat(_scan.TrackingCookiesErrors ?? new System.Collections.ObjectModel.ObservableCollection<ErrorGroup>())
                .Concat(_scan.RegistryErrors ?? new System.Collections.ObjectModel.ObservableCollection<ErrorGroup>())
                .Concat(_scan.SoftwareUpdaterErrors ?? new System.Collections.ObjectModel.ObservableCollection<ErrorGroup>())
                .Concat(_scan.SpywareErrors ?? new System.Collections.ObjectModel.ObservableCollection<ErrorGroup>());
        }

        /// <summary>A spyware finding that only watches (a monitoring entry), which the clean leaves alone.</summary>
        static bool IsMonitoringItem(Services.Models.IErrorItem e)
        {
            var name = e == null ? null : CleanTally.NameOf(e);
            return name != null && name.IndexOf("monitor", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>"Manual" or "Automatic" by selection; a silent run is a scheduled one.</summary>
        static string ScanTypeFor(HashSet<string> selection, bool silent) =>
            silent ? "Scheduled" : selection != null ? "Manual" : "Automatic";

        /// <summary>Keeps the run that just finished (a scan, or a clean with what it removed and left).</summary>
        void RecordScanRun(bool clean)
        {
            try
            {
                new Services.ScanRunStore().Add(new Services.ScanRun
                {
                    Id = (clean ? "clean-" : "scan-") + DateTime.UtcNow.Ticks,
                    WhenUtc = DateTime.UtcNow,
                    Removed = clean && _tally != null ? _tally.RemovedLines : new List<CleanTally.Line>(),
                    NotRemoved = clean && _tally != null ? _tally.SkippedLines : new List<CleanTally.Skip>()
                });
            }
            catch (Exception ex) { Log("[scan] record run", ex); }
        }

        /// <summary>Set after an uninstall that Windows may want a restart for.</summary>
        bool RebootRequired { get; set; }

        /// <summary>"3 days ago" style text for a last-use time.</summary>
        static string Ago(DateTime? when) => LastUsedRules.Ago(when, DateTime.Now);

        /// <summary>Lets a program picked from a file dialog keep running in every mode.</summary>
        void AddToKeep()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Programs (*.exe)|*.exe", CheckFileExists = true };
            if (dlg.ShowDialog(Window()) == true) AddToKeep(dlg.FileName);
        }

        /// <summary>Adds a program (a path, or the background app of a memory row) to the keep-running list and redraws the modes screen.</summary>
        void AddToKeep(object what)
        {
            var path = what as string ?? (what as BackgroundApp)?.ExePath;
            if (string.IsNullOrEmpty(path)) return;
            try { new ModesService().AddKeep(path); }
            catch (Exception ex) { Log("[modes] keep", ex); }
            RefreshIf("modes");
        }

        /// <summary>A memory row's action on its program (a background app or its path): close its
        /// extra copies, else put it to sleep or wake it, as the row offers; the screen that asked
        /// is redrawn once it is done.</summary>
        void MemoryAction(MemoryRow row)
        {
            var app = row?.Data as BackgroundApp;
            var path = app?.ExePath ?? row?.Data as string;
            if (path == null) return;
            bool asleep = app?.Sleeping ?? row.Sleeping;
            var svc = _bgSvc ?? (_bgSvc = new BackgroundAppsService());
            string asked = Current?.Key;
            Task.Run(() =>
            {
                try
                {
                    if (app != null && app.Leftovers > 0) svc.CloseExtras(app);
                    else new ModesService().SetSleeping(path, !asleep);
                }
                catch (Exception ex) { Log("[modes] memory action " + path, ex); }
            }).ContinueWith(_ => Run(() => RefreshIf(asked)));
        }

        /// <summary>The Background Apps screen: the running programs with their memory, and Auto-Sleep.</summary>
        object BuildBgApps()
        {
            var vm = new BgAppsViewModel { IsFree = !IsPro, IsLoading = true, GetProCommand = GetProFor("bgapps") };
            vm.AutoSleep = AutoSleepOn;
            vm.AutoSleepChanged = on => RegistryUtils.SetRegistrySettingValue(Services.BackgroundApps.AutoSleepSetting.ValueName, on ? 1 : 0);
            var svc = _bgSvc ?? (_bgSvc = new BackgroundAppsService());
            vm.ActionCommand = new Prism.Commands.DelegateCommand<BgAppRow>(r => MemoryAction(new MemoryRow { Data = r?.Data }));
            vm.CloseAllExtrasCommand = new Prism.Commands.DelegateCommand(() => Task.Run(() =>
            {
                foreach (var r in vm.Apps.ToList())
                    if (r.Data is BackgroundApp a && a.Leftovers > 0)
                        try { svc.CloseExtras(a); } catch (Exception ex) { Log("[bgapps] close extras " + a.Name, ex); }
            }).ContinueWith(_ => Run(() => RefreshIf("bgapps"))));
            int gen = _navGen;
            bool keepOrder = _bgOrder != null;
            RunLow(System.Threading.ThreadPriority.BelowNormal, () =>
            {
                List<BackgroundApp> apps;
                try { apps = svc.ListMeasured(false); }
                catch (Exception ex) { Log("[bgapps] list", ex); apps = new List<BackgroundApp>(); }
                Dispatch(() =>
                {
                    if (_navGen != gen || !ReferenceEquals(Current?.Screen, vm)) return;
                    vm.ApplyRows(apps.Select(a => new BgAppRow
                    {
                        Data = a, Name = a.Name, Memory = ToolsMemory(a.MemoryMB), Sleeping = a.Sleeping,
                        HasExtras = a.Leftovers > 0, Detail = BgStatus(a)
                    }).ToList(), keepOrder);
                    _bgOrder = vm.Apps.Select(r => r.Name).ToList();
                    vm.AppCount = Loc.N(vm.Apps.Count);
                    vm.MemoryUsed = FormatBytes(apps.Sum(a => a.MemoryMB) * 1048576L);
                    var extra = (int)apps.Sum(a => a.Leftovers);
                    vm.ExtraCopies = ExtraCopiesLine(extra);
                    vm.ShowExtraCopies = extra > 0;
                    vm.IsLoading = false;
                    LoadBgDetails(vm);
                });
            });
            return vm;
        }

        /// <summary>The status a background program shows before its last use is known.</summary>
        static string BgStatus(BackgroundApp a) =>
            a.NeverTouch ?? (a.Status ?? Loc.T(a.Sleeping ? "Optimize.BgApps.Status.Sleeping" : "Optimize.BgApps.Status.Running"));

        /// <summary>Hides a software update from this and later scans.</summary>
        void SkipUpdate(SoftwareUpdatesViewModel vm, SoftwareUpdateRow row)
        {
            if (row?.Data == null) return;
            Services.SoftwareUpdater.IgnoredSoftwareUpdates.Set(row.Data.Name, true);
            row.Data.IsIgnored = true;
            row.IsChecked = false;
            row.Result = Loc.T("Scan.SwUpd.Status.Skipped");
            vm.RefreshSelected();
        }

        /// <summary>The program files a startup entry starts, for the last-used evidence.</summary>
        static IEnumerable<string> StartupExes(StartupItem item)
        {
            var exe = item?.File;
            if (string.IsNullOrEmpty(exe)) exe = item?.Path;
            return string.IsNullOrEmpty(exe) ? new string[0] : new[] { exe };
        }

        /// <summary>What the Rescue Center lists besides its own entries: quarantined files, then registry backups.</summary>
        IEnumerable<Services.Rescue.RescueEntry> LegacyRescueEntries() =>
            RescueEntries(Services.Antispyware.QuarantineService.Default, _shell?.SettingsVM as SettingsViewModel);

        /// <summary>Tells the account screen that the subscription or the driver choices changed.</summary>
        void RaiseAccountChanged() => RaisePropertyChanged("Account");

        /// <summary>The drives the shredder can wipe, with the one picked before kept picked.</summary>
        void ReadDrives(DriveShredderViewModel vm)
        {
            var picked = vm.SelectedDrive;
            vm.Drives = Services.ShredDrives.List().Select(d => DriveRowFor(d, vm)).ToList();
            var at = vm.Drives.FindIndex(d => d.Name == picked);
            vm.DriveIndex = at < 0 ? 0 : at;
        }

        /// <summary>
        /// Tells of a finished uninstall: the removed program taken out of the cached list, the
        /// source screen built again from it, with the result line and a note that its folder was
        /// left where it was (set on the new holder, which the loading build carries over).
        /// </summary>
        void Band(string kind, string text, string source, Func<Services.Model.Uninstaller.InstalledAppModel, bool> removed, string extraFolder = null)
        {
            Log("[" + source + "] " + kind + ": " + text);
            _uninstallLast?.RemoveAll(a => removed(a));
            if (!string.IsNullOrEmpty(extraFolder) && System.IO.Directory.Exists(extraFolder))
                text += "\n" + extraFolder;
            Go(source);
            if (Current != null) Current.Notice = text;
        }

        #region Optimize, quick check and tools

        /// <summary>
        /// Windows' own startup list on one Optimize tab: a row per entry with its last use, a switch
        /// that turns it on or off and a remove that asks first and reads the screen again after.
        /// </summary>
        object BuildOptimize()
        {
            var svc = Get<Services.Interfaces.IStartupOptimizerWindowsService>();
            var vm = new OptimizeViewModel();
            var win = OptimizeViewModel.WindowsTab();
            vm.Tabs.Add(win);
            vm.Select(win.Key);
            var sources = LastUsedSources.Load();
            var rows = new List<StartupRow>();
            foreach (var item in StartupItemsQuick(svc))
            {
                var used = sources.Decide(sources.ForAny(StartupExes(item), true, true));
                var row = new StartupRow
                {
                    Data = item,
                    Name = item.Name,
                    Detail = Loc.F("Optimize.Startup.Windows.Detail", string.IsNullOrEmpty(item.Publisher) || item.Publisher == "N/A"
                        ? Loc.T("Optimize.Startup.Services.UnknownPublisher") : item.Publisher, item.File ?? item.Path),
                    LastUsed = used.Label,
                    LastUsedAt = used.When,
                    Enabled = item.IsEnabled,
                    CanToggle = svc != null,
                    CanRemove = svc != null,
                };
                row.PropertyChanged += (o, e) =>
                {
                    if (e.PropertyName != nameof(StartupRow.Enabled) || row.Quiet) return;
                    var on = row.Enabled;
                    Task.Run(() =>
                    {
                        try { (on ? svc.EnableItemAsync(item) : svc.DisableItemAsync(item)).Wait(); }
                        catch (Exception ex) { Log("[Optimize] switch " + item.Name, ex); Run(() => { row.SetEnabledQuietly(!on); Tell(Loc.F("Optimize.Startup.Windows.ChangeFailed", item.Name)); }); }
                    });
                };
                rows.Add(row);
            }
            win.Remove = r =>
            {
                var item = r?.Data as StartupItem;
                if (item == null || svc == null || !Confirm(Loc.F("Optimize.Startup.Windows.ConfirmRemove", item.Name))) return;
                Task.Run(() =>
                {
                    try { svc.DeleteItemAsyc(item).Wait(); }
                    catch (Exception ex) { Log("[Optimize] remove " + item.Name, ex); Run(() => Tell(Loc.F("Optimize.Startup.Windows.ChangeFailed", item.Name))); return; }
                    Run(() => { if (Current?.Key != null && Current.Key.StartsWith("optimize")) Go(Current.Key, push: false); });
                });
            };
            vm.SetRows(win, rows);
            return vm;
        }

        /// <summary>
        /// My PC at once, from what costs nothing to read: the processor average the sampler already
        /// has, the memory load, the system drive and the Windows version; everything else shows "…"
        /// until BuildMyPcFull's screen replaces this one.
        /// </summary>
        object BuildMyPcQuick()
        {
            const string later = "…";
            var vm = MyPcViewModel.CreateSample(IsPro);
            vm.BackCommand = BackCommand;
            var cards = vm.Cards.ToDictionary(c => c.Id, c => c);
            foreach (var c in vm.Cards) { c.Lines.Clear(); c.Used = c.Free = null; c.Percent = 0; }

            var cpu = cards[MyPcViewModel.CardProcessor];
            double? cpuAvg = Services.PcHealth.PerfSampler.CpuAverage(TimeSpan.FromMinutes(5));
            cpu.BigValue = cpuAvg.HasValue ? Loc.N(cpuAvg.Value, 1) : later;
            cpu.Percent = cpuAvg ?? 0;
            cpu.BigUnit = Loc.T(cpuAvg.HasValue ? "Tuneup.MyPc.Cpu.UnitAvg" : "Tuneup.MyPc.Cpu.UnitUsage");

            var mem = cards[MyPcViewModel.CardMemory];
            // Load, total and available bytes; null where Windows does not answer.
            var status = Services.Modes.MemoryReader.Status();
            bool memRead = status != null && status.Item2 > 0;
            mem.BigValue = memRead ? Loc.N(100.0 * (status.Item2 - status.Item3) / status.Item2, 1) : later;
            if (memRead)
            {
                mem.Percent = 100.0 * (status.Item2 - status.Item3) / status.Item2;
                mem.Used = FormatBytes((long)(status.Item2 - status.Item3));
                mem.Free = FormatBytes((long)status.Item3);
                mem.Lines.Add(Loc.F("Tuneup.MyPc.Mem.Total", FormatBytes((long)status.Item2)));
            }

            var disk = cards[MyPcViewModel.CardStorage];
            System.IO.DriveInfo sys = null;
            try { sys = System.IO.DriveInfo.GetDrives().FirstOrDefault(d => string.Equals(d.Name, System.IO.Path.GetPathRoot(Environment.SystemDirectory), StringComparison.OrdinalIgnoreCase) && d.IsReady); }
            catch (Exception) { }
            disk.BigValue = sys != null && sys.TotalSize > 0 ? Loc.N(100.0 * (sys.TotalSize - sys.TotalFreeSpace) / sys.TotalSize, 1) : later;
            if (sys != null && sys.TotalSize > 0)
            {
                disk.Percent = 100.0 * (sys.TotalSize - sys.TotalFreeSpace) / sys.TotalSize;
                disk.Used = FormatBytes(sys.TotalSize - sys.TotalFreeSpace);
                disk.Free = FormatBytes(sys.TotalFreeSpace);
            }

            var os = cards[MyPcViewModel.CardOs];
            string product = null;
            try { product = new RealRegistry().GetString("HKLM", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName"); }
            catch (Exception) { }
            os.Headline = (product ?? "Windows") + (Environment.Is64BitOperatingSystem ? " 64-bit" : " 32-bit");
            os.Lines.Add(Loc.F("Tuneup.MyPc.Os.Version", Environment.OSVersion.Version.ToString(3)));
            cards[MyPcViewModel.CardGraphics].Headline = later;
            cards[MyPcViewModel.CardNetwork].Headline = later;
            foreach (var spec in vm.Specs) spec.Value = later;
            return vm;
        }

        /// <summary>A date on the tool screens (the recovery list's deleted column): the app's language, month abbreviated.</summary>
        static string ToolsDate(DateTime d) => LocDates.Medium(d);

        /// <summary>
        /// The engine has a new software-updates result: once it has answered (it is no longer
        /// scanning), its Results row and the Software Updates page are brought up to date.
        /// </summary>
        void HookAppUpdateProgress()
        {
            var r = _scan?.SoftwareUpdateScan;
            if (r == null || r.State == SoftwareScanState.Scanning) return;
            OnSoftwareCheckAnswered();
        }

        /// <summary>The quick check's findings as rows, in the places of the steps runs lets through (every step when null).</summary>
        List<ExtraItem> QuickCheckRows(Func<string, bool> runs) =>
            Services.QuickCheck.QuickCheckScanner.Scan(LookupDefinitions, System.Threading.CancellationToken.None,
                Services.QuickCheck.ScanLocations.QuickPlaces(runs)).Select(QuickCheckItem).ToList();

        /// <summary>The check category a quick-check step's places also belong to; null for the quick check's own steps.</summary>
        static string StepCat(string step) => Services.QuickCheck.ScanLocations.StepCat(step);

        #endregion

        #region Open browsers

        /// <summary>The tracking-cookie type of a browser named on the results screen; null when its cookies are not checked.</summary>
        static Services.Definitions.ErrorTypes? BrowserCookieType(string browser) => Services.Cleaning.ScheduledBrowsers.CookieType(browser);

        /// <summary>
        /// The cookie row's "close and check": closes the browser on the thread pool and, once it is
        /// gone, checks its cookies again and rebuilds the row; a browser that stays open gets a note.
        /// </summary>
        void CloseBrowserAndCheckCookies(string browser)
        {
            var info = Services.Cleaning.OpenBrowsers.All.FirstOrDefault(x => x.DisplayName == browser || x.ProcessName == browser);
            var type = BrowserCookieType(browser);
            var scan = _scan;
            if (info == null || type == null || scan == null) return;
            var os = BrowserOs;
            Log("[browsers] closing " + browser + " to check its cookies");
            Task.Run(async () =>
            {
                var running = Services.Cleaning.OpenBrowsers.Running(os, new List<Services.Browsers.BrowserInfo> { info });
                var outcome = Services.Cleaning.OpenBrowsers.CloseAndSettle(os, running, Log);
                if (outcome.StillOpen.Any(b => b.Id == info.Id))
                {
                    Run(() => Note(Loc.F("Scan.SwUpd.StillOpen", browser)));
                    return;
                }
                // The item key must match the one the scan recorded the locked database under.
                var item = browser + " cookies";
                SQLiteUtils.InUseBy.TryRemove(item, out _);
                ScanWatchdog.Unskip("cookies", item);
                var found = await scan.RecheckCookiesAsync(type.Value);
                Log("[browsers] " + item + " checked after the browser closed: " + found + " found");
                Run(() => RefreshResultRow("cookies"));
            }).ContinueWith(t => Log("[browsers] close and check " + browser, t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>Whether a results row is ticked for this clean, as Clean reads the rows.</summary>
        bool CleanRowTicked(string key) => _results != null && _results.Categories.Any(r => r.IsChecked && !r.IsPro && (string)r.Data == key);

        /// <summary>
        /// Before a clean: finds the running browsers whose ticked items the clean would touch and asks
        /// what to do. Cancel returns false; Skip unticks their items (they are reported as skipped);
        /// Close hands them back in closeBrowsers for CloseBrowsersForClean. The skipped list starts
        /// empty for each run.
        /// </summary>
        bool BrowsersBeforeClean(out List<Services.Cleaning.RunningBrowser> closeBrowsers)
        {
            closeBrowsers = new List<Services.Cleaning.RunningBrowser>();
            lock (_browsersSkipped) _browsersSkipped.Clear();
            var data = new List<Services.Browsers.BrowserInfo>();
            foreach (var e in ScanErrors())
                foreach (var i in (IEnumerable<IErrorItem>)e.Items ?? new List<IErrorItem>())
                    if (i != null && i.ShouldFix && Services.Cleaning.OpenBrowsers.ForItem(e.Category, i) is var b && b != null && !data.Any(x => x.Id == b.Id))
                        data.Add(b);
            if (CleanRowTicked(MoreCleanKey))
                data.AddRange(MoreCleanBrowsers().Where(b => !data.Any(x => x.Id == b.Id)));
            // Hijacked settings can only be put back while their browser is closed.
            var hijack = CleanRowTicked("spyware")
                ? Extra("spyware").Where(x => x.Checked && x.Data is HijackFinding).Select(x => Services.Cleaning.OpenBrowsers.Get(((HijackFinding)x.Data).BrowserId)).Where(b => b != null).ToList()
                : new List<Services.Browsers.BrowserInfo>();
            var wanted = data.Concat(hijack.Where(b => !data.Any(x => x.Id == b.Id))).GroupBy(b => b.Id).Select(g => g.First()).ToList();
            List<Services.Cleaning.RunningBrowser> running;
            try { running = Services.Cleaning.OpenBrowsers.Running(BrowserOs, wanted); }
            catch (Exception ex) { Log("[browsers] list", ex); return true; }
            if (running.Count == 0) return true;
            var names = running.Select(r => r.Browser.DisplayName).ToList();
            var hijackOnly = running.All(r => !data.Any(x => x.Id == r.Browser.Id));
            var choice = FennoLin.Views.NewUi.BrowsersOpenWindow.Ask(Application.Current?.MainWindow, names,
                Services.Cleaning.OpenBrowsers.TabsComeBack(running.Select(r => r.Browser)), hijackOnly);
            Log("[browsers] open before the clean: " + string.Join(", ", names) + ": " + choice);
            switch (choice)
            {
                case FennoLin.Views.NewUi.BrowsersOpenWindow.Choice.Cancel:
                    return false;
                case FennoLin.Views.NewUi.BrowsersOpenWindow.Choice.Skip:
                    foreach (var r in running) SkipBrowser(r.Browser, true);
                    return true;
                default:
                    closeBrowsers = running;
                    return true;
            }
        }

        /// <summary>Closes the browsers the user agreed to close (on the clean's background task); one that stays open is skipped.</summary>
        void CloseBrowsersForClean(List<Services.Cleaning.RunningBrowser> closeBrowsers)
        {
            if (closeBrowsers == null || closeBrowsers.Count == 0) return;
            try
            {
                var outcome = Services.Cleaning.OpenBrowsers.CloseAndSettle(BrowserOs, closeBrowsers, Log);
                foreach (var b in outcome.StillOpen) SkipBrowser(b, true);
            }
            catch (Exception ex)
            {
                // Nothing is known to be closed: every browser's items are left alone.
                Log("[browsers] close before the clean", ex);
                foreach (var r in closeBrowsers) SkipBrowser(r.Browser, true);
            }
        }

        #endregion

        #region Rescue, ignore list, My PC protection

        /// <summary>
        /// Undoes a Rescue Center row. A row whose quarantine item is known (component) is put back
        /// and its file goes on the ignore list; any other row is undone through the center.
        /// </summary>
        void Undo(RescueEntry row, Services.Antispyware.Component component)
        {
            var rc = new Services.Rescue.RescueCenter(null);
            rc.Legacy = LegacyRescueEntries;
            var id = (row?.Data as Services.Rescue.RescueEntry)?.Id;
            const string quarantine = "quarantine-";
            if (component != null && id != null && id.StartsWith(quarantine, StringComparison.Ordinal))
                RestoreAndIgnore(rc, _shell?.SettingsVM as SettingsViewModel, new Services.Reputation.DetectionRef
                    { Name = component.Name, Path = component.Path, QuarantineId = id.Substring(quarantine.Length), Source = "quarantine" });
            else
                UndoRescue(rc, row);
        }

        /// <summary>
        /// Adds to the ignore list: an entry type ("Program", "Cookie", "File", "Folder", "Registry Key")
        /// opens the classic picker for it; anything else is a dropped path, added as the file or folder
        /// it is. Without the classic settings nothing can be added. The Ignore tab is drawn again.
        /// </summary>
        void AddIgnore(SettingsViewModel settings, string what)
        {
            if (settings == null || string.IsNullOrWhiteSpace(what)) return;
            try
            {
                switch (what)
                {
                    case "Program": settings.ChooseIgnoredProgramCommand.Execute(null); break;
                    case "Cookie": settings.SetExcludedCookieCommand.Execute(null); break;
                    case "File": settings.ChooseIgnoredFileCommand.Execute(null); break;
                    case "Folder": settings.ChooseIgnoredFolderCommand.Execute(null); break;
                    case "Registry Key": settings.ChooseIgnoredKeysCommand.Execute(null); break;
                    default: settings.AddDroppedToIgnoreList(new[] { what }); break;
                }
            }
            catch (Exception e) { Log("add ignore", e); }
            Go("options:ignore", false, false);
        }

        /// <summary>Why a found thing was left as it was, as "What was removed" says it.</summary>
        static string ReasonText(CleanSkipReason reason) => Loc.T("Scan.Removed.Why." + reason);

        /// <summary>The saved passwords of the installed browsers, for the credentials exposure.</summary>
        static List<Services.SecurityExtras.BrowserAccounts> Credentials_Exposure() =>
            Services.SecurityExtras.AccountProtection.Read(null, null)
                .Where(a => Services.SecurityExtras.AccountProtection.IsInstalled(a.Browser)).ToList();

        /// <summary>
        /// The PC's own health signals that are flagged (security updates, Windows Update, stability,
        /// drives), read as the My PC screen reads them.
        /// </summary>
        static int FlaggedHealthSignals()
        {
            var now = DateTime.Now;
            var results = new List<Services.PcHealth.HealthResult>();
            var os = Services.PcHealth.PcHealthReader.ReadOs();
            results.Add(Services.PcHealth.PcHealthRules.SecurityUpdates(os, now));
            var last = Services.PcHealth.PcHealthReader.LastWindowsUpdate();
            results.Add(Services.PcHealth.PcHealthRules.WindowsUpdate(last == null ? (int?)null : (int)(now.Date - last.Value.Date).TotalDays,
                Services.PcHealth.PcHealthReader.UpdatesWaitingForRestart()));
            int crashes, hangs;
            Services.PcHealth.PcHealthReader.CrashesThisWeek(out crashes, out hangs);
            results.Add(Services.PcHealth.PcHealthRules.Stability(crashes, hangs, Services.PcHealth.PcHealthReader.DaysSinceRestart()));
            results.Add(Services.PcHealth.PcHealthRules.Drives(DriveVerdicts()));
            return results.Count(r => r != null && r.Flagged);
        }

        #endregion
    }
}
