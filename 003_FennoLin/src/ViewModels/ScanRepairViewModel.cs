/*
 * Runs the scan-and-repair screen. The constructor stores the injected scanners, fixers,
 * repositories and services, then points static callbacks on the SQLite and quarantine code at
 * this instance's automatic-scan state. It subscribes to progress events from the registry
 * defragmenter, app scanner and simple file scanner, and builds commands and option lists from
 * saved settings. Choosing a tile drives six detail-visibility properties, and SetRunning marks
 * which scan category is active. Many backing fields hold live counts, progress values, result
 * groups and tab flags used across the scan, fix and completion stages. Settings are loaded before
 * the results and app options are built.
 */
#region

using Autofac;
using LiveCharts;
using LiveCharts.Configurations;
using Microsoft.Practices.ServiceLocation;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Prism.Commands;
using Prism.Events;
using Prism.Interactivity.InteractionRequest;
using Prism.Mvvm;
using Prism.Regions;
using SharpRaven;
using SharpRaven.Data;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;
using FennoLin;
using FennoLin.Interactions;
using FennoLin.Interfaces;
using FennoLin.Interfaces.ViewModels;
using FennoLin.ViewModels.Antispyware;
using FennoLin.ViewModels.AppScanner;
using Services;
using Services.AppScanner;
using Services.Definitions;
using Services.Interfaces;
using Services.Interfaces.Antispyware;
using Services.Interfaces.AppScanner;
using Services.Interfaces.StartupOptimizer;
using Services.Interfaces.SoftwareUpdater;
using Services.Interfaces.Tuneup;
using Services.Localization;
using Services.Models;
using Services.Models.AppCleaner;
using Services.Models.Antispyware;
using Services.Reporsitories.Interfaces;
using Services.SimpleFileScanner;
using Services.Startup;
using Services.Tuneup;
using Services.Utils;
using IODirectory = System.IO.Directory;

#endregion

namespace FennoLin.ViewModels
{
    internal partial class ScanRepairViewModel : Prism.Mvvm.BindableBase, IScanRepairViewModel
    {
        /// <summary>
        /// Resolved from the Autofac container in the constructor rather than passed in as a
        /// parameter.
        /// </summary>
        private readonly ILog _logger;
        private readonly IStatisticsEngine _statisticsEngine;
        private readonly IReminderService _reminderService;
        private readonly IScanningService _scanningService;
        private readonly IRulesEngine _rulesEngine;
        /// <summary>
        /// Factory delegates: a scanner or fixer is obtained by invoking them when needed, not held
        /// as an instance here.
        /// </summary>
        private readonly Func<IRegistryScanner> _registryScannerFactory;
        private readonly Func<IFileScanner> _fileScannerFactory;
        private readonly Func<IErrorFixer> _errorFixerFactory;
        private readonly IFileSpywareScannerFactory _fileSpywareScannerFactory;
        private readonly IInteractionService _userInteractionService;
        private readonly IHomeViewModel _homeViewModel;
        private readonly IAppScannerService _appScannerService;
        private readonly IPopupSourceService _popupSourceService;
        private readonly ISimpleFileScannerService _simpleFileScannerService;
        private readonly IStartupOptimizerReportService _startupOptimizerService;
        private readonly IApplicationSettings _applicationSettings;
        private readonly ICleanHistroyRepository _cleanHistroyRepository;
        private readonly IScanHistoryRepository _scanHistroyRepository;
        /// <summary>
        /// Stays null until RegisterVM is first read, which resolves it once and caches it.
        /// </summary>
        private IRegisterViewModel _registerVM;
        private ISoftwareUpdaterService _softwareUpdater;
        private IRegistryDefragmenter _registryDefragmenter;
        private string _selectedTile;


        private ObservableCollection<IErrorItem> fragments;
        SendActivationNotification _notification;




        /// <summary>
        /// Each detail-visibility getter compares against this value, so setting it raises change
        /// notifications for all six. For example, setting "Spyware" makes SpywareDetailsVisibility
        /// Visible and the other five Collapsed.
        /// </summary>
        public string SelectedTile
        {
            get { return _selectedTile; }
            set
            {
                SetProperty(ref _selectedTile, value);
                RaisePropertyChanged(nameof(TrackingCookiesDetailsVisibility));
                RaisePropertyChanged(nameof(RegistryIssuesDetailsVisibility));
                RaisePropertyChanged(nameof(SoftwareUpdaterDetailsVisibility));
                RaisePropertyChanged(nameof(RegistryDefragmentDetailsVisibility));
                RaisePropertyChanged(nameof(JunkFilesDetailsVisibility));
                RaisePropertyChanged(nameof(SpywareDetailsVisibility));
            }
        }


        public bool IsBusy { get; private set; }


        /// <summary>
        /// ResetScanning sets this to null, so a reset drops the token source from any earlier
        /// scan.
        /// </summary>
        CancellationTokenSource _ctsScan;

        private IEventAggregator _eventAggregator { get; set; }

        private object _lockPerformedFixes;
        private readonly List<IFix> _fixes;
        private int _fixResult;
        DelegateCommand _selectCategoryCmd;


        /// <summary>
        /// ConcurrentQueue lets items be enqueued and dequeued from different threads without an
        /// explicit lock.
        /// </summary>
        private readonly ConcurrentQueue<IFix> _foundQueue = new ConcurrentQueue<IFix>();

        /// <summary>
        /// Marked volatile so a read on one thread sees the latest category string written on
        /// another; it starts empty, not null.
        /// </summary>
        private volatile string _engineCategory = "";

        /// <summary>
        /// Keys compare case-insensitively, so "Spyware" and "spyware" refer to the same entry.
        /// </summary>
        public readonly ConcurrentDictionary<string, bool> EngineRunning = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Uses the same case-insensitive comparer as EngineRunning, so one category name looks up
        /// the same key in both.
        /// </summary>
        public readonly ConcurrentDictionary<string, bool> EngineDone = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        ScanResultsViewModel _scanResults;
        public ScanResultsViewModel ScanResults
        {
            get { return _scanResults; }
            private set
            {
                SetProperty(ref _scanResults, value);
            }
        }
        public IList<ErrorItemInfo> ErrorItems { get; private set; }


        public InteractionRequest<INotification> ShowActivationRequest { get; private set; }
        public DelegateCommand RegisterProductCommand { get; private set; }
        public DelegateCommand ScanResultRegisterProductCommand { get; private set; }
        public DelegateCommand BuyProductCommand { get; private set; }
        public DelegateCommand UpgradeToProCommand { get; private set; }
        public ICommand SelectTileCommand { get; private set; }
        public DelegateCommand<ErrorModel> ShowScanResultObjectInformationCommand { get; private set; }
        uint _lastScannedFiles = 0;
        uint _lastScannedKeys = 0;
        /// <summary>
        /// Get-only and created once, so bindings to Live keep the same object for the life of the
        /// view model.
        /// </summary>
        public LiveScanCounts Live { get; } = new LiveScanCounts();

        /// <summary>
        /// The screen starts on step 1.
        /// </summary>
        int step = 1;
        public int Step
        {
            get { return step; }
            set
            {
                SetProperty(ref step, value);
            }
        }

        string pageTitle;
        public string PageTitle
        {
            get { return pageTitle; }
            set
            {
                SetProperty(ref pageTitle, value);
            }
        }

        ActivateProductViewModel _activateProductViewModel;

        /// <summary>
        /// Created on first access and cached in _selectCategoryCmd, so every binding gets the same
        /// command instance.
        /// </summary>
        public ICommand SelectCategoryCommand
        {
            get { return _selectCategoryCmd ?? (_selectCategoryCmd = new DelegateCommand(ExecuteSelectCategoryCommand, CanExecuteSelectCategoryCommand)); }
        }

        void ExecuteSelectCategoryCommand()
        {
        }

        bool CanExecuteSelectCategoryCommand()
        {
            return true;
        }



        #region Constructor


        public ScanRepairViewModel(
            IScanningService scanningService,
            IRulesEngine rulesEngine,
            Func<IRegistryScanner> registryScannerFactory,
            Func<IFileScanner> fileScannerFactory,
            Func<IErrorFixer> errorFixerFactory,
            IFileSpywareScannerFactory fileSpywareScannerFactory,
            IReminderService reminderService,
            IEventAggregator eventAgregator,
            IInteractionService userInteractionService,
            IHomeViewModel homeViewModel,
            IAppScannerService appScannerService,
            IPopupSourceService popupSourceService,
            ISimpleFileScannerService simpleFileScannerService,
            IStartupOptimizerReportService startupOptimizerService,
            IApplicationSettings applicationSettings,
            IStatisticsEngine statisticsEngine,
            ICleanHistroyRepository cleanHistroyRepository,
            IScanHistoryRepository scanHistoryRepository,
            ISoftwareUpdaterService softwareUpdater,
            IRegistryDefragmenter registryDefragmenter)
        {
            // SQLiteUtils.Unattended is static. The lambda reads UnattendedClean at call time, not
            // when it is assigned, and the most recently constructed instance replaces any earlier
            // callback.
            Services.SQLiteUtils.Unattended = () => this.UnattendedClean;

            // Automatic and background scans skip the prompt and keep the file.
            Services.Antispyware.QuarantineService.ConfirmRemovalWithoutBackup = (path, threat) =>
            {
                // The static NewUiHandlesBrowsers flag also skips the prompt. Each skipped file
                // adds one to _leftWithoutBackup through Interlocked, which keeps the count
                // correct if several calls overlap.
                if (this.isAutoScan || FennoLin.Utils.BackgroundScanMode.IsActive || ScanRepairViewModel.NewUiHandlesBrowsers)
                {
                    System.Threading.Interlocked.Increment(ref this._leftWithoutBackup);
                    return false;
                }
                // Starts false so that when Application.Current is null the ?. call is skipped and
                // the answer stays No.
                bool yes = false;
                try
                {
                    // Dispatcher.Invoke blocks the calling thread until the message box on the UI
                    // thread has been answered.
                    System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                    {
                        // Only a Yes result counts as consent; any other dialog result leaves yes
                        // false.
                        yes = System.Windows.Forms.MessageBox.Show(Loc.F("Legacy.Clean.RemoveWithoutBackup", path),
                            LegacyUiLanguage.Scan_MsgCaption, MessageBoxButtons.YesNo,
                            MessageBoxIcon.Error) == DialogResult.Yes;
                        return yes;
                    });
                }
                catch (Exception) { yes = false; }
                // Every declined removal is counted, whether the user said No, no dispatcher was
                // available, or an exception occurred.
                if (!yes)
                {
                    System.Threading.Interlocked.Increment(ref this._leftWithoutBackup);
                }
                // The quarantine service gets true only when the user chose Yes.
                return yes;
            };
            _statisticsEngine = statisticsEngine;
            _startupOptimizerService = startupOptimizerService;
            _scanningService = scanningService;
            _rulesEngine = rulesEngine;
            _registryScannerFactory = registryScannerFactory;
            _fileScannerFactory = fileScannerFactory;
            _errorFixerFactory = errorFixerFactory;
            _fileSpywareScannerFactory = fileSpywareScannerFactory;
            _reminderService = reminderService;
            _userInteractionService = userInteractionService;
            _homeViewModel = homeViewModel;
            _appScannerService = appScannerService;
            _popupSourceService = popupSourceService;
            _simpleFileScannerService = simpleFileScannerService;
            _applicationSettings = applicationSettings;
            _cleanHistroyRepository = cleanHistroyRepository;
            _scanHistroyRepository = scanHistoryRepository;

            _softwareUpdater = softwareUpdater;
            _registryDefragmenter = registryDefragmenter;

            // Defragmenter progress events are routed to RegistryDefragProgressUpdated on this
            // instance.
            _registryDefragmenter.RegistryDefragProgressUpdated += RegistryDefragProgressUpdated; ;
            // ScanSettings is taken from the scanning service here. Load is called on it later in
            // the constructor and again by UpdateScanOptions.
            ScanSettings = _scanningService.Settings;


            // Fix tracking starts with a fresh lock object, an empty fix list and a zero result.
            _lockPerformedFixes = new object();
            _fixes = new List<IFix>();
            _fixResult = 0;

            _eventAggregator = eventAgregator;

            // The Autofac container is pulled from the Prism service locator because the logger is
            // not a constructor parameter.
            var container = ServiceLocator.Current.GetInstance<IContainer>();
            _logger = container.Resolve<ILog>();

            // Built directly rather than resolved, sharing the injected reminder service.
            _activateProductViewModel = new ActivateProductViewModel(_reminderService);


            SelectTileCommand = new DelegateCommand<string>(SelectTile);

            // ObservesProperty re-runs CanExecuteRegisterProduct whenever ActivationCode raises a
            // change, so the button enables or disables as the code is edited.
            RegisterProductCommand = new DelegateCommand(ExecuteRegisterProduct, CanExecuteRegisterProduct)
                .ObservesProperty(() => ActivationCode);
            // No observed property is attached here, so CanExecute is re-evaluated only when
            // RaiseCanExecuteChanged is called on this command.
            ScanResultRegisterProductCommand = new DelegateCommand(ExecuteScanResultRegisterProduct, CanExecuteScanResultRegisterProduct);
            BuyProductCommand = new DelegateCommand(ExecuteBuyProduct, CanExecuteBuyProduct)
                .ObservesProperty(() => ActivationCode);
            ShowActivationRequest = new InteractionRequest<INotification>();
            ShowScanResultObjectInformationCommand = new DelegateCommand<ErrorModel>(ShowScanResultObjectInformation);
            ShowAutCloseBrowserInfo = new DelegateCommand(ExecuteShowAutCloseBrowserInfo, CanExecuteShowAutCloseBrowserInfo);
            ShowLockedFilesInfoCommand = new DelegateCommand(ExecuteShowLockedFilesInfoCommand, CanExecuteShowLockedFilesInfoCommand);
            // The upgrade command does nothing unless IsUninstallerClean is true. Exceptions from
            // building the link or starting the browser are caught, so a failure leaves the screen
            // unchanged.
            UpgradeToProCommand =new DelegateCommand(() =>
            {
                if (this.IsUninstallerClean)
                {
                    try
                    {
                        // The purchase URL is tagged with "button" and "uninstaller-upgrade", then
                        // passed through CheckoutHandoff.Prepare with "uninstall_offer". The same
                        // final link is inserted into the message so it can be opened by hand.
                        var link = CheckoutHandoff.Prepare(
                            AppCounting.Purchase(Constants.BuyUninstallerPopupUrl(), "button", "uninstaller-upgrade"),
                            "uninstall_offer");
                        FennoLin.Utils.ProcessUtils.StartDownloadBrowser(link,
                            Loc.F("Legacy.Browser.PleaseGoTo", link), true);
                    }
                    catch (Exception) { }
                }
            });
            // Makes the same UpdateFlags(1) call as ResetScanning, so a new instance starts in the
            // state a reset returns to.
            UpdateFlags(1);

            // Exposed as IList, but the object is an ObservableCollection, so bound views receive
            // add and remove notifications.
            ErrorItems = new ObservableCollection<ErrorItemInfo>();
            // Each StartupTiming.Mark records a labelled point, so the time spent between
            // constructor steps can be compared.
            StartupTiming.Mark("scan screen: start");
            // Settings are loaded before ScanResults is created and before the app options are
            // built.
            ScanSettings.Load();
            StartupTiming.Mark("scan screen: settings loaded");
            ScanResults = new ScanResultsViewModel();
            StartupTiming.Mark("scan screen: totals read");

            var appsToScan = _appScannerService.GetApplicationsToScan();
            StartupTiming.Mark("scan screen: " + appsToScan.Count + " apps read from the data file");
            // Reads the saved selection for every app's settings key in one batch, defaulting to
            // true.
            var appSelected = RegistryUtils.GetRegistrySettingValues(appsToScan.Select(a => a.RegsitrySettingsKey), true);
            // An app whose key is in the batch result uses that value. An app whose key is null or
            // missing from the batch falls back to a single GetRegistrySettingValue read with the
            // same defaults. For example, a key stored as false gives an unchecked app, and a
            // missing key triggers the single read.
            AppScanSettings = (from a in appsToScan select new AppScanSettingViewModel(a, a.RegsitrySettingsKey != null && appSelected.TryGetValue(a.RegsitrySettingsKey, out bool v) ? v : RegistryUtils.GetRegistrySettingValue(a.RegsitrySettingsKey, true, true))).ToList();
            StartupTiming.Mark("scan screen: apps to scan listed");





            // The app section is hidden when the data file lists no applications.
            IsAppSectionVisible = AppScanSettings.Count > 0;


            // The three default categories are checked by their display names before the app
            // options are applied.
            ExecuteOptionCheckedCommand("Registry Issues");
            ExecuteOptionCheckedCommand("Junk Files");
            ExecuteOptionCheckedCommand("Tracking Cookies");
            ExecuteAppsOptionCheckedCommand();
            StartupTiming.Mark("scan screen: scan options set");
            var subscriptionService = new SubscriptionUtils();
            // Activated only when the registration check returns RegisteredPaid; any other response
            // leaves IsActivated false.
            IsActivated = subscriptionService.getRegistrationStatus("", false) == RegistrationResponseTypes.RegisteredPaid;
            StartupTiming.Mark("scan screen: license checked");


            // The activation prompt and its checkbox start hidden whatever IsActivated is.
            ShowActivation = false;
            ShowActivationCheckbox = false;


            // Runs after the default category options are applied, so spyware options and the
            // settings reload come last.
            UpdateScanOptions();
            StartupTiming.Mark("scan screen: options updated");

            // Custom scan locations and the ignore list are read from storage into the two
            // collections created at field initialisation.
            ReloadCustomScanLocations();
            ReloadIgnoredFiles();
            StartupTiming.Mark("scan screen: locations and ignore list loaded");
            // App scanner and simple file scanner progress events are routed to handlers on this
            // instance.
            _appScannerService.AppScanProgressUpdated += AppScanProgressUpdated;
            _simpleFileScannerService.SimpleFileScanProgressUpdated += SimpleFileScanProgressUpdated;


            // Its result is not awaited, so the constructor returns without waiting for it.
            SendCookiesToServerAsync();
        }

        /// <summary>
        /// Works as a toggle: choosing the tile that is already open clears the selection. For
        /// example, "Spyware" then "Spyware" again collapses every detail panel.
        /// </summary>
        void SelectTile(string tileName)
        {
            if (SelectedTile == tileName)
            {
                SelectedTile = null;
                return;
            }

            SelectedTile = tileName;
        }

        /// <summary>
        /// Clears all six running flags first, so at most one category group shows as running. The
        /// section name is lowercased, so "JunkFiles" and "junkfiles" both match. Tracking cookies
        /// and junk files always set the same two flags, and an unknown name leaves every flag
        /// false.
        /// </summary>
        void SetRunning(string section)
        {
            IsTrackingCookiesScanRunning = false;
            IsRegistryIssuesScanRunning = false;
            IsRegistryFragmentsScanRunning = false;
            IsSoftwareUpdaterScanRunning = false;
            IsJunkFilesScanRunning = false;
            IsSpywareScanRunning = false;
            switch (section.ToLowerInvariant())
            {
                case "trackingcookies":
                    IsTrackingCookiesScanRunning = true;
                    IsJunkFilesScanRunning = true;
                    break;
                case "registryissues":
                    IsRegistryIssuesScanRunning = true;
                    break;
                case "registryfragments":
                    IsRegistryFragmentsScanRunning = true;
                    break;
                case "softwareupdater":
                    IsSoftwareUpdaterScanRunning = true;
                    break;
                case "junkfiles":
                    IsTrackingCookiesScanRunning = true;
                    IsJunkFilesScanRunning = true;
                    break;
                case "spyware":
                    IsSpywareScanRunning = true;
                    break;
            }
        }

        /// <summary>
        /// These getters compare case-sensitively against SelectedTile, unlike SetRunning;
        /// "spyware" would leave the spyware details collapsed.
        /// </summary>
        public Visibility TrackingCookiesDetailsVisibility
        {
            get { return SelectedTile != "TrackingCookies" ? Visibility.Collapsed : Visibility.Visible; }
        }

        public Visibility RegistryIssuesDetailsVisibility
        {
            get { return SelectedTile != "RegistryIssues" ? Visibility.Collapsed : Visibility.Visible; }
        }

        public Visibility SoftwareUpdaterDetailsVisibility
        {
            get { return SelectedTile != "SoftwareUpdater" ? Visibility.Collapsed : Visibility.Visible; }
        }


        public Visibility RegistryDefragmentDetailsVisibility
        {
            get { return SelectedTile != "RegistryDefragment" ? Visibility.Collapsed : Visibility.Visible; }
        }

        public Visibility JunkFilesDetailsVisibility
        {
            get { return SelectedTile != "JunkFiles" ? Visibility.Collapsed : Visibility.Visible; }
        }

        public Visibility SpywareDetailsVisibility
        {
            get { return SelectedTile != "Spyware" ? Visibility.Collapsed : Visibility.Visible; }
        }

        /// <summary>
        /// Options are preselected on every run except the first. On the first run, only the
        /// Program Files option is forced on.
        /// </summary>
        public void UpdateScanOptions()
        {
            SpywareScanSettings = (from s in PCUtils.GetSpywareOptionViewModels()
                                   select new SpywareOptionInfoViewModel(s, !_reminderService.IsFirstRun())).ToList();

            if (_reminderService.IsFirstRun())
            {
                var prgFilesOption = SpywareScanSettings.FirstOrDefault(s => s.RegistryKey == "IsProgramFilesEnabled");
                if (prgFilesOption != null) prgFilesOption.IsSelected = true;
            }

            // Each drive option goes through the same checked handler used by the UI. ToList takes
            // a snapshot first so List.ForEach can be used.
            SpywareScanSettings.Where(o => o.IsDriveOption).ToList().ForEach(o => ExecuteSpywareOptionCheckedCommand(o));

            // Settings are reloaded after the options are applied.
            ScanSettings.Load();
        }


        /// <summary>
        /// Resets scanning status
        /// </summary>
        public void ResetScanning()
        {
            // Drops the reference to the previous scan's token source so a new scan starts without
            // it.
            _ctsScan = null;

            IsScanningCompleted = false;
            UpdateFlags(1);

            (StartScanningCommand as DelegateCommand).RaiseCanExecuteChanged();
        }


        #endregion

        bool _softwareStillChecking;
        int _softwareFoundForTiming;
        /// <summary>
        /// Static, so every instance of this view model sees the same pending software-update task.
        /// </summary>
        static Task<SoftwareUpdateScanResult> _softwareInFlight;
        DateTime scanTimeBuffer;

        /// <summary>
        /// Name of the setting that makes a scheduled scan use the manual scan options.
        /// </summary>
        public const string ScheduledUsesManualKey = "ScheduledScanUsesManual";
        bool _aiThisScan;

        #region Public Properties
        public string SpywareScanFolder { get; set; }


        uint _spyBaseObjects, _spyBaseErrors, _spyBaseLive;
        long _spyScanned, _spyErrors;
        int _foundDrainPosted;
        public string EncodedLeftoverFiles { get; set; }

        public bool IsContextMenuSpywareScan { get; set; }

        /// <summary>
        /// Resolved through the service locator on first read, then returned from the cached field.
        /// </summary>
        public IRegisterViewModel RegisterVM
        {
            get
            {
                if (_registerVM == null)
                {
                    var container = ServiceLocator.Current.GetInstance<IContainer>();
                    _registerVM = container.Resolve<IRegisterViewModel>();
                }

                return _registerVM;
            }
        }


        #region Properties to bind  to controls
        /// <summary>
        /// Tab flags have private setters that raise change notifications, so only this view model
        /// enables or disables tabs.
        /// </summary>
        bool _isStepsTabEnabled;
        public bool IsStepsTabEnabled
        {
            get { return _isStepsTabEnabled; }
            private set { SetProperty(ref _isStepsTabEnabled, value); }
        }

        bool _isFixTabEnabled;
        public bool IsFixTabEnabled
        {
            get { return _isFixTabEnabled; }
            private set { SetProperty(ref _isFixTabEnabled, value); }
        }


        bool _isCleanResultsTabEnabled;
        public bool IsCleanResultsTabEnabled
        {
            get { return _isCleanResultsTabEnabled; }
            private set { SetProperty(ref _isCleanResultsTabEnabled, value); }
        }

        bool _isContactTabEnabled;
        public bool IsContactTabEnabled
        {
            get { return _isContactTabEnabled; }
            private set { SetProperty(ref _isContactTabEnabled, value); }
        }

        IScannerSettings _scannerSettings;
        public IScannerSettings ScanSettings
        {
            get { return _scannerSettings; }
            set { SetProperty(ref _scannerSettings, value); }
        }
        /// <summary>
        /// Assigned once in the constructor without a change notification.
        /// </summary>
        public List<AppScanSettingViewModel> AppScanSettings { get; private set; }


        bool _isAppSectionVisible;
        public bool IsAppSectionVisible
        {
            get { return _isAppSectionVisible; }
            set { SetProperty(ref _isAppSectionVisible, value); }
        }

        List<SpywareOptionInfoViewModel> _spywareScanSettings;


        ShredType shredTypeOverride;
        bool overrideShredType;
        DelegateCommand _setMainUITabCmd;
        DelegateCommand _setContactUITabCmd;
        ulong totalJunkCleaned;
        int totalRegIssuesCleaned;
        bool isAutoScan;

        private int _leftWithoutBackup;
        DelegateCommand _startScanningCmd;

        bool isAutoClean;
        bool isAutoScanPopup;

        bool _isScanTabEnabled;
        bool _isScanningCompleted;

        bool _isScanningInProgress;
        bool _isFixingCompleted;

        double _totalFileSize;
        uint _errorCount;

        uint _fileCount;
        float _scanProgress;
        float _fileScanProgress;
        float _registryScanProgress;
        float _spywareScanProgress;
        float _appsScanProgress;
        float _defragScanProgress;
        float _appUpdatesProgress;
        uint _scannedKeys;
        int _scannedFiles;
        string _currentlyScannedCategory;
        string _currentlyScannedItem;
        string _currentlyFixedCategory;
        string _fixStatus;

        double _fixProgress;
        double _defragFixExtra;
        double _updateFixExtra;
        double _updateFixStep;

        string _fixStep;
        string _fixTitle;
        public string _currentlyUpdatingApp;

        private uint _fixedItems;


        uint _liveRegistryErrors, _liveSpywareErrors;
        uint _filesTrackingCookies, _registryTrackingCookies;
        uint _totalObjectsScanned;
        uint _liveWindowsFilesErrors, _liveWindowsExplorerErrors;
        uint _liveInternetExplorerErrors, _liveChromeErrors, _liveFirefoxErrors, _liveOperaErrors, _liveEdgeErrors;
        string _hddSize, _processorSize, ramSize;
        string _cleanProgressText;
        int _availableUpdates, _registryFragments;
        bool _isRegistryIssuesScanRunning;
        bool _isRegistryFragmentsScanRunning;
        bool _isJunkFilesScanScanRunning;
        bool _isSpywareScanRunning;
        bool _isSoftwareUpdaterScanRunning;
        bool _isTrackingCookiesScanRunning;
        double _trackingCookiesOpacity, _registryIssuesOpacity, _registryFragmentsOpacity, _junkFilesOpacity, _spywareOpacity, _softwareUpdaterOpacity;
        DelegateCommand _cancelScanningCmd;
        DelegateCommand _startCleaningCmd;

        DelegateCommand _backToScanCmd;

        ulong _lockedFilesSize;
        bool _showLockedFilesDetails;
        ObservableCollection<System.IO.FileInfo> _lockedFiles;
        DelegateCommand _restoreDefaultSettingsCommand;

        bool _isDetectTabEnabled;
        bool _isUninstallerClean;
        IEnumerable<ErrorModel> _errors;
        /// <summary>
        /// Static and read by the removal-without-backup callback set in the constructor. When
        /// true, that callback skips the prompt for every instance.
        /// </summary>
        public static bool NewUiHandlesBrowsers;
        int _totalErrorsFound;

        ObservableCollection<ErrorGroupPlus> _junkFileErrors;
        ObservableCollection<ErrorGroup> _trackingCookieErrors;
        ObservableCollection<ErrorGroup> _registryErrors;
        ObservableCollection<ErrorGroup> _spywareErrors;
        SoftwareUpdateScanResult _softwareUpdateScan;
        ObservableCollection<ErrorGroup> _softwareUpdaterErrors;
        ObservableCollection<ErrorGroup> _registryFragmentsErrors;
        bool _isCleanTabEnabled;
        int regIssuesCleanProgress;
        int junkCleanProgress;
        int spywareCleanProgress;
        int trackersCleanProgress;

        DelegateCommand<string> _optionCheckedCommand;
        DelegateCommand _appsOptionCheckedCommand;
        DelegateCommand<SpywareOptionInfoViewModel> _spywareOptionCheckedCommand;

        string _spywareHeaderText;
        string _registryHeaderText;
        string _edgeHeaderText;
        string _firefoxHeaderText;
        string _internetExplorerHeaderText;
        string _operaHeaderText;
        string _windowHeaderText;
        string _trackingCookiesText;
        string _chromeHeaderText;
        string _applicationsHeaderText;
        string _customLocationsHeaderText;

        bool _showActivationCheckbox = false;
        bool _showActivation;
        string _showActivationContent;
        bool _isActivated;
        string _inputActivationCode;
        DelegateCommand _addFileScanLocaitonCommand;
        DelegateCommand _addIgnoredFileCommand;
        DelegateCommand _addFolderScanLocaitonCommand;
        DelegateCommand<CustomScanLocationViewModel> _deleteFileOrFolderLocationCommnad;
        DelegateCommand<CustomScanLocationViewModel> _customLocationOptionCheckedCommand;
        DelegateCommand<string> _openUrlCommand;
        DelegateCommand<IErrorItem> _ignoreResultItemCommand;


        /// <summary>
        /// Initialised at declaration, so the collection exists before the constructor reloads
        /// custom locations.
        /// </summary>
        private ObservableCollection<CustomScanLocationViewModel> _customScanLocations = new ObservableCollection<CustomScanLocationViewModel>();
        private ObservableCollection<CustomScanLocationViewModel> _ignoredFiles = new ObservableCollection<CustomScanLocationViewModel>();

        const string FIRST_SCAN_OFFER_SHOWN = "FirstScanOfferShown";

        bool _isFirstScanOffer;
        string _completeRecoveredText;
        /// <summary>
        /// The scan button starts fully opaque.
        /// </summary>
        decimal _scanButtonOpacity = 1.0M;
        string _completeTitle = "Done.";
        DelegateCommand _readCarlsNoteCommand;
        DelegateCommand _closeCompleteScreenCommand;

        /// <summary>
        /// All four category selections start false.
        /// </summary>
        bool junkSelected = false;
        bool trackersSelected = false;
        bool registrySelected = false;
        bool spySelected = false;

        DelegateCommand<string> _toggleGroupStateCommand;

        bool _showScanButton;


        DelegateCommand _upgradeCommand;




        #endregion
        #endregion
    }

}
