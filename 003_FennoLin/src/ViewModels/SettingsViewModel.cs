/*
 * Backs the settings screen as a WPF view model. The constructor builds the option tables, then
 * LoadSettings copies stored preferences into private fields, InitScheduleMode settles the
 * Automatic or Custom schedule mode, and a statistics refresh is started. Bound properties write
 * those fields and mark the model dirty. The IsDirty setter then starts a background
 * SaveScheduler(true), so once the product is activated the scheduler settings are saved on every
 * edit. Save writes the other preferences on demand. The ignore list is one collection of typed
 * items (File, Folder, Registry Key, Cookie, Program), and each type is kept in its own store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autofac;
using IContainer = Autofac.IContainer;
using Services;
using Services.SecurityExtras;
using System.IO;
using Services.Interfaces;
using Services.Localization;
using Services.Settings;
using Microsoft.Practices.ServiceLocation;
using Services.Definitions;
using Services.Utils;
using Prism.Commands;
using Prism.Interactivity.InteractionRequest;
using Prism.Mvvm;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Security.Principal;
using Services.Models;
using System.ComponentModel;
using Services.Models.Antispyware;
using System.Windows.Data;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Text;
using FennoLin.Interactions;
using FennoLin.Interfaces;
using FennoLin.Interfaces.ViewModels;
using FennoLin.Utils;
using FennoLin.ViewModels.DriveShredder;
using Services.Admin;
using Services.HardwareMonitor;
using Services.Reporsitories;
using Services.Reporsitories.Interfaces;

using FennoLin.ViewModels.AppUpdate;
using FennoLin.Views;
using FennoLin.Views.AppUpdate;

namespace FennoLin.ViewModels
{
    /// <summary>
    /// Builds on Prism's BindableBase, whose SetProperty returns true only when the value actually
    /// changed. Nearly every setter below tests that result before marking the model dirty, so
    /// assigning the same value again saves nothing.
    /// </summary>
    internal class SettingsViewModel : BindableBase, ISettingsViewModel
    {
        #region protected members
        #region commands
        /// <summary>
        /// Shows the information alerts raised while free-typed ignored keys are added.
        /// </summary>
        private readonly IInteractionService _userInteractionService;
        private readonly Services.Interfaces.Uninstaller.IUninstallerService _uninstallerService;
        private readonly IReminderService _reminderService;
        /// <summary>
        /// A separate injection of the same interface, used only to ask where the clean history
        /// report should be written.
        /// </summary>
        private readonly IInteractionService _interactionService;
        /// <summary>
        /// Supplies the cleaning records that the history export groups by scan and writes out as
        /// text.
        /// </summary>
        private readonly ICleanHistroyRepository _cleanHistroyRepository;
		/// <summary>
		/// Holds the cookie sites that cleaning keeps. Cookie entries on the ignore list are added
		/// to and removed from its ExcludedCookies collection in lower case.
		/// </summary>
		private readonly ICookieExclusionListService _cookieExclusionListService;
        
        #endregion

        #region services
        /// <summary>
        /// Settings store that LoadSettings reads and that SaveSettings, SaveFreeVersionSettings
        /// and SaveSchedulerSettings write back. It also provides CID and the ignored registry key
        /// list.
        /// </summary>
        private IApplicationSettings _applicationSettings;
        private IStatisticsEngine _statisticsEngine;
        /// <summary>
        /// Resolved from the container in the constructor rather than injected. Every swallowed
        /// failure that gets logged in this class goes through it.
        /// </summary>
        private ILog _logger;
        /// <summary>
        /// Holds the activation code that ExecuteRegisterProduct reads when the user registers the
        /// product.
        /// </summary>
        private SendActivationNotification notification;
        #endregion

        #region notifications
        
        private ScanResultsViewModel _scanResults;

        #endregion

        #region variable members 
        /// <summary>
        /// Backing field of IsActivated. The constructor sets it from the registration check, and
        /// CanSaveScheduler depends on it.
        /// </summary>
        private bool isActive;
        /// <summary>
        /// Loaded from the UID setting and written back only by SaveFreeVersionSettings.
        /// </summary>
        private string _uid;        
        #endregion

        #endregion

        /// <summary>
        /// Runs ExecuteRegisterProduct. Through ObservesProperty, Prism re-queries its enabled
        /// state whenever ActivationCode raises a change.
        /// </summary>
        public DelegateCommand RegisterProductCommand { get; private set; }

        public DelegateCommand BuyProductCommand { get; private set; }

        public InteractionRequest<INotification> ShowActivationRequest { get; private set; }

        #region Constructor
        /// <summary>
        /// The steps must run in this order. The option tables come first. LoadSettings then fills
        /// the fields from storage, and InitScheduleMode may overwrite the loaded scan schedule
        /// with the automatic one. Only after that are the selection collections, commands, lazy
        /// view models and the update settings listener wired up.
        /// </summary>
        public SettingsViewModel(
            IApplicationSettings applicationSettings,
            IStatisticsEngine statisticsEngine,
            IReminderService reminderService,
            IInteractionService userInteractionService,
            Lazy<IAboutViewModel> aboutViewModel,
            Lazy<IContactViewModel> contactVM,
            AppUpdateMainViewModel appUpdateMainViewModel,
            Services.Interfaces.Uninstaller.IUninstallerService uninstallerService,
			Services.Interfaces.HardwareMonitor.IHardwareMonitorService hardwareMonitorService,
            IInteractionService interactionService,
            ICleanHistroyRepository cleanHistroyRepository,
	        Lazy<ISubscriptionViewModel> subscriptionViewModel,
	        ICookieExclusionListService cookieExclusionListService)
        {
            _applicationSettings = applicationSettings;
            _statisticsEngine = statisticsEngine;
            _reminderService = reminderService;
            _userInteractionService = userInteractionService;
            _uninstallerService = uninstallerService;
            _interactionService = interactionService;
            _cleanHistroyRepository = cleanHistroyRepository;
	        _cookieExclusionListService = cookieExclusionListService;
			// The logger comes from the Autofac container held by the common service locator, so
			// the locator must already be set up when this view model is built.
			IContainer container = ServiceLocator.Current.GetInstance<IContainer>();
            _logger = container.Resolve<ILog>();

            // Assigned through the property rather than the field, so its setter attaches the
            // handler that refreshes RemoveIgnoredItemsCommand whenever the selection changes.
            SelectedIgnoredItems = new ObservableCollection<IgnoredItemViewModel>();

            // The hours follow a 12-hour clock face with 12 first. The chosen hour is always
            // paired with an AMPM value before SchedulerUtils turns it into a time.
            Hours = new List<int> { 12, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
            // The minutes run from 0 to 59. The summary strings pad them to two digits, so 5 shows
            // as 05.
            Minutes = Enumerable.Range(0, 60).ToArray();
            AMPM = new List<string>() { "AM", "PM" };
            // Keys are ScheduledAction values cast to int, the same int kept in AutoScanAction and
            // in settings. The values are the text shown for each choice.
            _autoScanActions = new Dictionary<int, string>();
            _autoScanActions.Add((int)ScheduledAction.RemoveAll, "Runs automatically and removes all issues found");
            _autoScanActions.Add((int)ScheduledAction.CheckOnly, "Runs automatically and displays results for manual removal");
            _autoScanActions.Add((int)ScheduledAction.Notify, "Displays notification to manually start scan");

            // Keys are ScheduledTuneupAction values cast to int, matching what AutoTuneupAction
            // stores.
            _autoTuneupActions = new Dictionary<int, string>();
            _autoTuneupActions.Add((int)ScheduledTuneupAction.RunRepairTuneup, "Runs and repairs issues found");
            _autoTuneupActions.Add((int)ScheduledTuneupAction.NotifyPopup, "Displays results notification after auto tuneup");
            
            // File deletion offers simple deletion plus two overwrite levels. The drive shredding
            // table below offers only the overwrite levels.
            _fileDeleteOptions = new Dictionary<ShredType, string>();
            _fileDeleteOptions.Add(ShredType.SimpleDeletion, "Simple Deletion (Fastest)");
            _fileDeleteOptions.Add(ShredType.Overwrite3, "3 Overwrites");
            _fileDeleteOptions.Add(ShredType.Overwrite7, "7 Overwrites");

            _driveShredOptions = new Dictionary<ShredType, string>();
            _driveShredOptions.Add(ShredType.Overwrite3, "3 Overwrites");
            _driveShredOptions.Add(ShredType.Overwrite7, "7 Overwrites");

            // Assigned through the property setter, which raises a change but does not mark the
            // model dirty.
            MonitoringActions = new Dictionary<MonitoringAction, string>();
            MonitoringActions.Add(MonitoringAction.CleanLeftOvers, "Automatically removes leftover entries after uninstall");
            MonitoringActions.Add(MonitoringAction.ShowIncompleteUninstallNotification, "Shows incomplete uninstall notification for manual removal");

            // Sets the backing field, so no dirty marking or save starts here. LoadSettings later
            // replaces the value with the stored one and clears the dirty flag.
            _selectedMonitoringAction = MonitoringAction.ShowIncompleteUninstallNotification;

            // The scan, tune-up and shred missed-task tables offer the same two choices.
            // LoadSettings folds any other stored number into RunAtNextLogon, so a bound value
            // always matches one of these keys.
            ScanMissedTaskActions = new Dictionary<int, string>();
            ScanMissedTaskActions.Add((int)ScheduledTaskMissedAction.RunAtNextLogon, "Run at the next idle moment");
            ScanMissedTaskActions.Add((int)ScheduledTaskMissedAction.SkipWaitForNextScheduledTime, "Skip and wait for next scheduled time");

            TuneupMissedTaskActions = new Dictionary<int, string>();
            TuneupMissedTaskActions.Add((int)ScheduledTaskMissedAction.RunAtNextLogon, "Run at the next idle moment");
            TuneupMissedTaskActions.Add((int)ScheduledTaskMissedAction.SkipWaitForNextScheduledTime, "Skip and wait for next scheduled time");

            ShredMissedTaskActions = new Dictionary<int, string>();
            ShredMissedTaskActions.Add((int)ScheduledTaskMissedAction.RunAtNextLogon, "Run at the next idle moment");
            ShredMissedTaskActions.Add((int)ScheduledTaskMissedAction.SkipWaitForNextScheduledTime, "Skip and wait for next scheduled time");

            // This service may be null. In that case BuildDrives reports every drive as not being
            // an SSD.
            _hardwareMonitorForDrives = hardwareMonitorService;
            _shredOperationTypes = new Dictionary<ShredOperation, string>();
            _shredOperationTypes.Add(ShredOperation.ShredEmptySpaceOnly, "Shred empty space only");
            _shredOperationTypes.Add(ShredOperation.ShredFullDrive, "Shred full drive");

            // These are the units offered for the smart scan clean size, stored as text in
            // SmartScanCleanUnit.
            SizeUnits = new List<string>() { "MBs", "GBs" };

			// LoadSettings assigns backing fields rather than properties. Loading therefore raises
			// no change notifications and never starts the IsDirty setter's background save.
			LoadSettings();
            // Must come after LoadSettings, because choosing the automatic mode rewrites the scan
            // fields that were just loaded.
            InitScheduleMode();
            SelectedIgnoredRegistryKeys = new ObservableCollection<string>();
            // Keeps the enabled state of the remove button for ignored registry keys in step with
            // the current selection.
            SelectedIgnoredRegistryKeys.CollectionChanged += (s, e) =>
                {
                    _removeSelectedIgnoredRegistryKeysCommand.RaiseCanExecuteChanged();
                };

            SelectedIgnoredRegistryValues = new ObservableCollection<string>();
            SelectedIgnoredRegistryValues.CollectionChanged += (s, e) =>
                {
                    _removeSelectedIgnoredRegistryValuesCommand.RaiseCanExecuteChanged();
                };


            SelectedIgnoredKeys = new ObservableCollection<string>();
            SelectedIgnoredKeys.CollectionChanged += (s, e) =>
                {
                    _removeSelectedIgnoredKeysCommand.RaiseCanExecuteChanged();
                };
            
            // Both activation commands watch ActivationCode for enabled-state changes. Their
            // CanExecute methods always return true.
            RegisterProductCommand = new DelegateCommand(ExecuteRegisterProduct, CanExecuteRegisterProduct).ObservesProperty(() => ActivationCode);
            BuyProductCommand = new DelegateCommand(ExecuteBuyProduct, CanExecuteBuyProduct).ObservesProperty(() => ActivationCode);
            ShowActivationRequest = new InteractionRequest<INotification>();
            // Starts with empty scan results. UpdateScanResults replaces the object later to reset
            // it.
            ScanResults = new ScanResultsViewModel();

            // Stored as Lazy, so the About, Help and Subscription view models are only built the
            // first time their properties are read.
            _aboutLazy = aboutViewModel;
            _helpLazy = contactVM;
            Update = appUpdateMainViewModel;
            _subscriptionLazy = subscriptionViewModel;
            
            // init subscription
            SubscriptionUtils sub = new SubscriptionUtils();

            // Registration is checked only once here. The result gates the scheduler save command
            // through CanSaveScheduler.
            if (sub.getRegistrationStatus(String.Empty, false) == RegistrationResponseTypes.RegisteredPaid)
                IsActivated = true;
            else
                IsActivated = false;

            // The update tab is the one selected when the screen opens.
            UpdateSelected = true;

            // Starts the asynchronous statistics refresh without waiting for it. The statistics
            // properties raise their change notifications once the refresh ends.
            RefreshScanStatsCmd.Execute(null);

            // When the update settings view model raises a change of its IsDirty, the scheduler
            // settings are saved as well. See UpdateSettingsViewModel_PropertyChanged.
            Update.UpdateSettingsViewModel.PropertyChanged += UpdateSettingsViewModel_PropertyChanged;
        }
        #endregion
        #region public members

        public IEnumerable<int> Hours { get; private set; }

        public IEnumerable<int> Minutes { get; private set; }

        public IEnumerable<string> AMPM { get; private set; }

        public Dictionary<int, string> ScanMissedTaskActions { get; private set; }
        public Dictionary<int, string> TuneupMissedTaskActions { get; private set; }
        public Dictionary<int, string> ShredMissedTaskActions { get; private set; }
        public string ActivationCode { get; private set; }
        public ScanResultsViewModel ScanResults 
        {
            get { return _scanResults; }
            set { SetProperty(ref _scanResults, value); }
        }

        public bool IsActivated
        {
            get { return isActive; }
            set
            {
                SetProperty(ref isActive, value);

            }
        }

        /// <summary>
        /// Read straight from settings on every access. It has no backing field and raises no
        /// change notification.
        /// </summary>
        public string CID
        {
            get { return _applicationSettings.CID; }
        }

        /// <summary>
        /// The setter only stores the value. It neither raises a change nor marks the model dirty,
        /// and the new UID is persisted only by the next SaveFreeVersionSettings.
        /// </summary>
        public string UID
        {
            get { return _uid; }
            set
            {
                _uid = value;
            }
        }

        /// <summary>
        /// Example: with an interval of 3, hour 9, minute 5 and PM, this gives " - Every 3 days at
        /// 9:05 PM", and an interval of 1 says "day". The result is empty while scan scheduling is
        /// off. The property setters do not raise this name themselves; the IsDirty setter,
        /// SaveScheduler and ExecuteToggleScheduler do.
        /// </summary>
        public string SchedulerScanString
        {
            get
            {
                if (_isScanSchedulingEnabled)
                    return String.Format(" - Every {0} {1} at {2}:{3:00} {4}", AutoScanDaysInterval, AutoScanDaysInterval == 1 ? "day" : "days", SelectedScanHour, SelectedScanMinute, SelectedScanAMPM);
                return String.Empty;
            }
        }

        /// <summary>
        /// Non-empty whenever auto-update is on, no matter what the scan or tune-up schedules are.
        /// </summary>
        public string SchedulerUpdateString
        {
            get
            {
                if (EnableAutoUpdate)
                    return " - Automatic Software and Spyware ";
                return String.Empty;
            }
        }

        /// <summary>
        /// Uses the same format as the scan summary, built from the tune-up interval and time
        /// fields.
        /// </summary>
        public string SchedulerTuneupString
        {
            get
            {
                if (_isTuneupSchedulingEnabled)
                    return String.Format(" - Every {0} {1} at {2}:{3:00} {4}", AutoTuneupDaysInterval, AutoTuneupDaysInterval == 1 ? "day" : "days", SelectedTuneupHour, SelectedTuneupMinute, SelectedTuneupAMPM);
                return String.Empty;
            }
        }

        /// <summary>
        /// Uses the same format as the scan summary, built from the shred interval and time fields.
        /// </summary>
        public string SchedulerShredString
        {
            get
            {
                if (_isShredSchedulingEnabled)
                   return String.Format(" - Every {0} {1} at {2}:{3:00} {4}", AutoShredDaysInterval, AutoShredDaysInterval == 1 ? "day" : "days", SelectedShredHour, SelectedShredMinute, SelectedShredAMPM);
                return String.Empty;
            }
        }

        /// <summary>
        /// Always empty. It is still notified together with the other summary strings.
        /// </summary>
        public string SchedulerUninstallString
        {
            get
            {
                return String.Empty;
            }
        }

        public string SchedulerServicesString
        {
            get
            {
                return String.Empty;
            }
        }
        
        /// <summary>
        /// Unlike the other schedule switches, this setter does not mark the model dirty. When it
        /// is flipped from the scheduler screen, ExecuteToggleScheduler starts the save itself.
        /// </summary>
        public bool IsShredSchedulingEnabled
        {
            get { return _isShredSchedulingEnabled; }
            set { SetProperty(ref _isShredSchedulingEnabled, value); }
        }

        /// <summary>
        /// Wraps each shreddable drive that PCUtils reports. It asks the hardware monitor whether
        /// the drive is an SSD, passing the drive value followed by a colon. It then marks as the
        /// system drive the one whose first path equals the root of the Windows system folder.
        /// </summary>
        private List<DriveForShredSimpleViewModel> BuildDrives()
        {
            // For a system folder under C:\Windows this gives "C:\". The drive's first path must
            // match it exactly to count as the system drive.
            var systemDriveRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
            var drives = PCUtils.GetDrivesForShredding().Select(d => new DriveForShredSimpleViewModel(d)).ToList();

            drives.ForEach(d =>
                               {
                                   d.IsSSD = (_hardwareMonitorForDrives != null) && _hardwareMonitorForDrives.IsDriveSSD(d.Drive + ":");
                                   // Paths[0] is read without a check, so every drive from
                                   // GetDrivesForShredding must carry at least one path.
                                   d.IsSystem = (d.Paths[0] == systemDriveRoot);
            });

            return drives;
        }

        /// <summary>
        /// Built on the first read and cached afterwards. The setter marks the _isDirty field
        /// directly, so it skips the IsDirty setter's notifications and background save.
        /// </summary>
        public List<DriveForShredSimpleViewModel> Drives
        {
            get { return _drives ?? (_drives = BuildDrives()); }

            set
            {
                if (SetProperty(ref _drives, value)) _isDirty = true;
            }
        }

        public DriveForShredSimpleViewModel SelectedDrive
        {
            // Resolved lazily: the drive whose DisplayName equals the name saved in settings,
            // otherwise the first drive, otherwise null when there are no drives. Until this
            // getter runs, _selectedDrive stays null and SaveSchedulerSettings keeps the saved
            // drive name unchanged.
            get { return _selectedDrive ?? (_selectedDrive = Drives.FirstOrDefault(d => d.DisplayName == _selectedDriveName) ?? Drives.FirstOrDefault()); }

            set
            {
                if (SetProperty(ref _selectedDrive, value)) IsDirty = true;
            }
        }

        public Dictionary<ShredType, string> DriveShredOptions
        {
            get { return _driveShredOptions; }
            set { SetProperty(ref _driveShredOptions, value); }
        }

        /// <summary>
        /// An overwrite level taken from DriveShredOptions. It is saved as an int by
        /// SaveSchedulerSettings.
        /// </summary>
        public ShredType DriveShredOption
        {
            get { return _driveShredOption; }

            set
            {
                if (SetProperty(ref _driveShredOption, value)) IsDirty = true;
            }
        }

        public Dictionary<ShredOperation, string> ShredOperationTypes
        {
            get { return _shredOperationTypes; }
            set { SetProperty(ref _shredOperationTypes, value); }
        }

        /// <summary>
        /// Chooses between shredding only the empty space and shredding the whole drive. It is
        /// saved as an int with the other shred settings.
        /// </summary>
        public ShredOperation ShredOperationType
        {
            get { return _shredOperationType; }

            set
            {
                if(SetProperty(ref _shredOperationType, value)) IsDirty = true;
            }
        }

        public DateTime AutoShredStartDate
        {
            get
            {
                return _autoShredStartDate;
            }
            set
            {
                if (SetProperty(ref _autoShredStartDate, value)) IsDirty = true;
            }
        }


        /// <summary>
        /// The number of days between shred runs. It feeds both CreateScheduledShred and
        /// SchedulerShredString.
        /// </summary>
        public int AutoShredDaysInterval
        {
            get
            {
                return _autoShredDaysInterval;
            }
            set
            {
                if (SetProperty(ref _autoShredDaysInterval, value)) IsDirty = true;
            }
        }



        /// <summary>
        /// A 12-hour clock value taken from Hours. It is combined with SelectedShredAMPM when the
        /// shred task is created.
        /// </summary>
        public int SelectedShredHour
        {
            get { return _selectedShredHour; }
            set { if (SetProperty(ref _selectedShredHour, value)) IsDirty = true; }
        }

        public int SelectedShredMinute
        {
            get { return _selectedShredMinute; }
            set { if (SetProperty(ref _selectedShredMinute, value)) IsDirty = true; }
        }

        /// <summary>
        /// Holds "AM" or "PM". It is stored as text and passed through unchanged to the scheduler.
        /// </summary>
        public string SelectedShredAMPM
        {
            get { return _selectedShredAMPM; }
            set { if (SetProperty(ref _selectedShredAMPM, value)) IsDirty = true; }
        }


        public bool AutoShredWhenIdle
        {
            get { return _shredWhenIdle; }
            set { if (SetProperty(ref _shredWhenIdle, value)) IsDirty = true; }
        }

        /// <summary>
        /// A ScheduledTaskMissedAction value as int. Any value other than
        /// SkipWaitForNextScheduledTime makes a missed shred run later.
        /// </summary>
        public int AutoShredMissedTaskAction
        {
            get { return _autoShredMissedTaskAction; }
            set { if (SetProperty(ref _autoShredMissedTaskAction, value)) IsDirty = true; }
        }

        /// <summary>
        /// Applied on save: the uninstall entry in the context menu is created when this is true
        /// and removed when it is false.
        /// </summary>
        public bool EnableRightClickUninstall
        {
            get
            {
                return _enableRightClickUninstall;
            }
            set
            {
                if (SetProperty(ref _enableRightClickUninstall, value)) IsDirty = true;
            }
        }

        /// <summary>
        /// One of the tab flags. ExecuteToggleSelectedTabCommand clears all of them and then sets
        /// at most one.
        /// </summary>
        public bool SettingsSelected
        {
            get
            {
                return _settingsSelected;
            }
            set
            {
                SetProperty(ref _settingsSelected, value);
            }
        }

        public Visibility SaveVisibilityState
        {
            get 
            {
                return _saveVisibilityState; 
            }
            set
            {                
                SetProperty(ref _saveVisibilityState, value);
            }
        }
        public bool SchedulerSelected
        {
            get
            {
                return _schedulerSelected;
            }
            set
            {
                SetProperty(ref _schedulerSelected, value);
            }
        }


        public bool RegistryBackupSelected
        {
            get
            {
                return _registryBackupSelected;
            }
            set
            {
                SetProperty(ref _registryBackupSelected, value);
            }
        }

        public bool IgnoredObjectsSelected
        {
            get
            {
                return _ignoredObjectsSelected;
            }
            set
            {
                SetProperty(ref _ignoredObjectsSelected, value);
            }
        }

        public bool HistorySelected
        {
            get
            {
                return _historySelected;
            }
            set
            {
                SetProperty(ref _historySelected, value);
            }
        }

        public bool AboutSelected
        {
            get
            {
                return _aboutSelected;
            }
            set
            {
                SetProperty(ref _aboutSelected, value);
            }
        }


        public bool HelpSelected
        {
            get
            {
                return _helpSelected;
            }
            set
            {
                SetProperty(ref _helpSelected, value);
            }
        }

        public bool SubscriptionsSelected
        {
            get
            {
                return subscriptionsSelected;
            }
            set
            {
                SetProperty(ref subscriptionsSelected, value);
            }
        }

        public bool UpgradeSelected
        {
            get
            {
                return _upgradeSelected;
            }
            set
            {
                SetProperty(ref _upgradeSelected, value);
            }
        }

        /// <summary>
        /// Both save paths act on this value, scheduling the start-at-boot task when it is true and
        /// deleting that task when it is false.
        /// </summary>
        public bool IsAutoRunOnStartup
        {
            get
            {
                return _isAutoRunOnStartup;
            }
            set
            {
                if (SetProperty(ref _isAutoRunOnStartup, value)) IsDirty = true;
            }
        }

        
        /// <summary>
        /// When this is true, SaveFreeVersionSettings turns the weekly scan reminder off; otherwise
        /// it turns the reminder on.
        /// </summary>
        public bool DisableScanNotifications
        {
            get
            {
                return _disableScanNotifications;
            }
            set
            {
                if (SetProperty(ref _disableScanNotifications, value)) IsDirty = true;
            }
        }
        /// <summary>
        /// Kept in settings in inverted form, as DisableUpdateNotifications.
        /// </summary>
        public bool EnableUpdateNotifications
        {
            get
            {
                return _enableUpdateNotifications;
            }
            set
            {
                if (SetProperty(ref _enableUpdateNotifications, value)) IsDirty = true;
            }
        }

        /// <summary>
        /// Decides whether the auto-update reminder is turned on in both save paths and in
        /// UpadateAutoUpdateScheduling, and whether the update summary string is shown.
        /// ApplyAutomaticSchedule sets it through this setter, so a change made there also marks
        /// the model dirty.
        /// </summary>
        public bool EnableAutoUpdate
        {
            get
            {
                return _enableAutoUpdate;
            }
            set
            {
                if (SetProperty(ref _enableAutoUpdate, value)) IsDirty = true;
            }
        }

        /// <summary>
        /// Mirrors the logger's IsLogReportsEnabled flag. When it is true, Save also logs the
        /// version, platform, machine, user and administrator status.
        /// </summary>
        public bool EnableLogReports
        {
            get
            {
                return _enableLogReports;
            }
            set
            {
                if (SetProperty(ref _enableLogReports, value)) IsDirty = true;
            }
        }



        public bool EnableSilentBugReporting
        {
            get
            {
                return _enableSilentBugReporting;
            }
            set
            {
                if (SetProperty(ref _enableSilentBugReporting, value)) IsDirty = true;
            }
        }

        public bool EnableScanNotifications
        {
            get
            {
                return _enableScanNotifications;
            }
            set
            {
                if (SetProperty(ref _enableScanNotifications, value)) IsDirty = true;
            }
        }


        /// <summary>
        /// Together with NewServicePopupEnabled, this decides whether the uninstaller monitoring
        /// service is started or stopped on load and on every save.
        /// </summary>
        public bool EnableUninstallProgramNotification
        {
            get
            {
                return _enableUninstallProgramNotification;
            }
            set
            {
                if (SetProperty(ref _enableUninstallProgramNotification, value)) IsDirty = true;
            }
        }

        public bool EnableUninstallCleanProgramNotification
        {
            get
            {
                return _enableUninstallCleanProgramNotification;
            }
            set
            {
                if (SetProperty(ref _enableUninstallCleanProgramNotification, value)) IsDirty = true;
            }
        }

        public bool EnableSmartScanNotification
        {
            get
            {
                return _enableSmartScanNotification;
            }
            set
            {
                if (SetProperty(ref _enableSmartScanNotification, value)) IsDirty = true;
            }
        }

        /// <summary>
        /// Applied only by SaveFreeVersionSettings, which creates or removes the shredder entry in
        /// the context menu.
        /// </summary>
        public bool EnableRightClickShredder
        {
            get
            {
                return _enableRightClickShredder;
            }
            set
            {
                if (SetProperty(ref _enableRightClickShredder, value)) IsDirty = true;
            }
        }
        /// <summary>
        /// The shredder entry as it stands on the Explorer menu now. Setting it adds or removes
        /// the entry at once and keeps EnableRightClickShredder in step for the next save.
        /// </summary>
        public bool ShredContextIsRegistered
        {
            get { return RegistryUtils.IsShredderContextMenuRegistered(); }
            set
            {
                if (value) RegistryUtils.CreateShredderContextMenu();
                else RegistryUtils.RemoveShredderContextMenu(false);
                EnableRightClickShredder = value;
            }
        }

        /// <summary>
        /// The uninstall entry as it stands on the Explorer menu now; setting it works as
        /// ShredContextIsRegistered does, with EnableRightClickUninstall.
        /// </summary>
        public bool UninstallerContextIsRegistered
        {
            get { return RegistryUtils.IsUninstallContextMenuRegistered(); }
            set
            {
                if (value) RegistryUtils.CreateUninstallContextMenu();
                else RegistryUtils.RemoveUninstallContextMenu(false);
                EnableRightClickUninstall = value;
            }
        }

        public bool IsCloseAfterRepair
        {
            get
            {
                return _isCloseAfterRepair;
            }
            set
            {
                if (SetProperty(ref _isCloseAfterRepair, value)) IsDirty = true;
            }
        }
        public bool IsAutoRepairAfterScan
        {
            get
            {
                return _isAutoRepairAfterScan;
            }
            set
            {
                if (SetProperty(ref _isAutoRepairAfterScan, value)) IsDirty = true;
            }
        }

        /// <summary>
        /// Decides in UpadateAutoTuneupScheduling whether the tune-up task is created or deleted.
        /// It also takes part in the time clash check.
        /// </summary>
        public bool IsTuneupSchedulingEnabled
        {
            get
            {
                return _isTuneupSchedulingEnabled;
            }
            set
            {
                if (SetProperty(ref _isTuneupSchedulingEnabled, value)) IsDirty = true;
            }
        }

        public DateTime AutoTuneupStartDate
        {
            get
            {
                return _autoTuneupStartDate;
            }
            set
            {
                if (SetProperty(ref _autoTuneupStartDate, value)) IsDirty = true;
            }
        }

        public int AutoTuneupDaysInterval
        {
            get
            {
                return _autoTuneupDaysInterval;
            }
            set
            {
                if (SetProperty(ref _autoTuneupDaysInterval, value)) IsDirty = true;
            }
        }

        /// <summary>
        /// A ScheduledTuneupAction value as int. It is one of the keys of AutoTuneupActions.
        /// </summary>
        public int AutoTuneupAction
        {
            get
            {
                return _autoTuneupAction;
            }
            set
            {
                if (SetProperty(ref _autoTuneupAction, value)) IsDirty = true;
            }
        }

        public int AutoTuneupMissedTaskAction
        {
            get
            {
                return _autoTuneupMissedTaskAction;
            }
            set
            {
                if (SetProperty(ref _autoTuneupMissedTaskAction, value)) IsDirty = true;
            }
        }

        public Dictionary<int, string> AutoTuneupActions
        {
            get
            {
                return _autoTuneupActions;
            }
        }
        

        /// <summary>
        /// LoadSettings forces this to false instead of reading it from settings, yet both save
        /// paths still write it back.
        /// </summary>
        public bool NewServicePopupEnabled
        {
            get
            {
                return _newServicePopupEnabled;
            }
            set
            {
                if (SetProperty(ref _newServicePopupEnabled, value)) IsDirty = true;
            }
        }

        /// <summary>
        /// A 12-hour clock value. On save it is stored as text in AutoScanTimeHour.
        /// </summary>
        public int SelectedScanHour
        {
            get { return _selectedScanHour; }
            set
            {
                if (SetProperty(ref _selectedScanHour, value)) IsDirty = true;
            }
        }

        public int SelectedTuneupHour
        {
            get { return _selectedTuneupHour; }
            set
            {
                if (SetProperty(ref _selectedTuneupHour, value)) IsDirty = true;
            }
        }

        public int SelectedScanMinute
        {
            get { return _selectedScanMinute; }
            set
            {
                if (SetProperty(ref _selectedScanMinute, value)) IsDirty = true;
            }
        }

        public int SelectedTuneupMinute
        {
            get { return _selectedTuneupMinute; }
            set
            {
                if (SetProperty(ref _selectedTuneupMinute, value)) IsDirty = true;
            }
        }

        /// <summary>
        /// Holds "AM" or "PM". It is compared in AreAutoTuneupAndScanTimesEqual and passed to
        /// CreateScheduledScan.
        /// </summary>
        public string SelectedScanAMPM
        {
            get { return _selectedScanAMPM; }
            set
            {
                if (SetProperty(ref _selectedScanAMPM, value)) IsDirty = true;
            }
        }


        public string SelectedTuneupAMPM
        {
            get { return _selectedTuneupAMPM; }
            set
            {
                if (SetProperty(ref _selectedTuneupAMPM, value)) IsDirty = true;
            }
        }

        /// <summary>
        /// Passed straight to CreateScheduledScan as its when-idle flag.
        /// </summary>
        public bool AutoScanWhenIdle
        {
            get { return _autoScanWhenIdle; } 
            set
            {
                if (SetProperty(ref _autoScanWhenIdle, value)) IsDirty = true;
            }
        }

        public bool AutoTuneupWhenIdle
        {
            get { return _autoTuneupWhenIdle; }
            set
            {
                if (SetProperty(ref _autoTuneupWhenIdle, value)) IsDirty = true;
            }
        }
        
        /// <summary>
        /// Decides in UpadateAutoScanScheduling whether the scan task is created or deleted.
        /// ApplyAutomaticSchedule turns it on.
        /// </summary>
        public bool IsScanSchedulingEnabled
        {
            get
            {
                return _isScanSchedulingEnabled;
            }
            set
            {
                if (SetProperty(ref _isScanSchedulingEnabled, value)) IsDirty = true;
            }
        }

        public DateTime AutoScanStartDate
        {
            get
            {
                return _autoScanStartDate;
            }
            set
            {
                if (SetProperty(ref _autoScanStartDate, value)) IsDirty = true;
            }
        }


        /// <summary>
        /// The number of days between scans. The automatic schedule sets it to 7.
        /// </summary>
        public int AutoScanDaysInterval  
        {
            get
            {
                return _autoScanDaysInterval;
            }
            set
            {
                if (SetProperty(ref _autoScanDaysInterval, value))
                {
                    IsDirty = true;
                }
            }
        }
        
        /// <summary>
        /// A ScheduledAction value as int. The automatic schedule uses RemoveAll.
        /// </summary>
        public int AutoScanAction
        {
            get
            {
                return _autoScanAction;
            }
            set
            {
                if (SetProperty(ref _autoScanAction, value)) IsDirty = true;
            }
        }

        public int AutoScanMissedTaskAction
        {
            get
            {
                return _autoScanMissedTaskAction;
            }
            set
            {
                if (SetProperty(ref _autoScanMissedTaskAction, value)) IsDirty = true;
            }
        }

        public Dictionary<int, string> AutoScanActions
        {
            get
            {
                return _autoScanActions;
            }
        }

        public bool SubscriptionExpiredNotification
        {
            get
            {
                return _subscriptionExpiredNotification;
            }

            set
            {
                if (SetProperty(ref _subscriptionExpiredNotification, value)) IsDirty = true;
            }
        }

        public Dictionary<ShredType, string> FileDeleteOptions
        {
            get { return _fileDeleteOptions; }
            set { SetProperty(ref _fileDeleteOptions, value); }
        }

        /// <summary>
        /// Persisted only by SaveFreeVersionSettings.
        /// </summary>
        public ShredType FileDeleteOption
        {
            get
            {
                return _fileDeleteOption;
            }

            set
            {
                if (SetProperty(ref _fileDeleteOption, value)) IsDirty = true;
            }
        }

        public Dictionary<MonitoringAction, string> MonitoringActions
        {
            get { return _monitoringActions; }
            set { SetProperty(ref _monitoringActions, value); }
        }

        public MonitoringAction SelectedMonitoringAction
        {
            get { return _selectedMonitoringAction; }
            set
            {
                if (SetProperty(ref _selectedMonitoringAction, value)) IsDirty = true;
            }
        }

        public List<string> SizeUnits { get; set; }

        /// <summary>
        /// Either "MBs" or "GBs". SaveSchedulerSettings saves it together with SmartScanCleanSize
        /// and IsSmartScanCleanEnabled.
        /// </summary>
        public string SmartScanCleanUnit
        {
            get { return _smartScanCleanUnit; }
            set
            {
                if (SetProperty(ref _smartScanCleanUnit, value)) IsDirty = true;
            }
        }

        public double SmartScanCleanSize
        {
            get
            {
                return _smartScanCleanSize;
            }
            set
            {
                if (SetProperty(ref _smartScanCleanSize, value)) IsDirty = true;
            }
        }

        public bool IsSmartScanCleanEnabled
        {
            get
            {
                return _isSmartScanCleanEnabled;
            }
            set
            {
                if (SetProperty(ref _isSmartScanCleanEnabled, value)) IsDirty = true;
            }
        }

        public bool EnableTuneupNotification
        {
            get
            {
                return _enableTuneupNotification;
            }
            set
            {
                if (SetProperty(ref _enableTuneupNotification, value)) IsDirty = true;
            }
        }

        /// <summary>
        /// Reports a clash only when both schedules are on and GetAMPMto24 builds equal DateTime
        /// values from each hour, minute, AM/PM and start date. For example, a scan and a tune-up
        /// both at 3:30 PM with the same start date clash. If either switch is off, the times never
        /// clash.
        /// </summary>
        bool AreAutoTuneupAndScanTimesEqual()
        {
            // The hour and minute are passed as text, in the same form they take in settings.
            DateTime actualScanDateTime = SchedulerUtils.GetAMPMto24(SelectedScanHour.ToString(), SelectedScanMinute.ToString(), SelectedScanAMPM, AutoScanStartDate);
            DateTime actualTuneupDateTime = SchedulerUtils.GetAMPMto24(SelectedTuneupHour.ToString(), SelectedTuneupMinute.ToString(), SelectedTuneupAMPM, AutoTuneupStartDate);
            return (actualScanDateTime == actualTuneupDateTime && IsTuneupSchedulingEnabled && IsScanSchedulingEnabled);
        }


        /// <summary>
        /// Loaded from the IgnoredRegistryKeys setting and written back only by SaveSettings. It is
        /// kept apart from the Registry Key items in IgnoredItems.
        /// </summary>
        public ObservableCollection<string> IgnoredRegistryKeys { get; private set; }
        public ObservableCollection<string> SelectedIgnoredRegistryKeys { get; private set; }
        public ICommand RemoveSelectedIgnoredRegistryKeysCommand
        {
            get
            {
                // Created once and then reused. The CollectionChanged handlers call
                // RaiseCanExecuteChanged on this same field.
                return _removeSelectedIgnoredRegistryKeysCommand ?? (_removeSelectedIgnoredRegistryKeysCommand = new DelegateCommand(RemoveSelectedIgnoredRegistryKeys, CanRemoveSelectedIgnoredRegistryKeys));
            }
        }

        /// <summary>
        /// Removes every selected key from the list, empties the selection and marks the model
        /// dirty.
        /// </summary>
        private void RemoveSelectedIgnoredRegistryKeys()
        {
            // Guards against direct calls that skip the command's CanExecute check.
            if (!CanRemoveSelectedIgnoredRegistryKeys())
            {
                throw new InvalidOperationException();
            }
            // Loops over a copy. If a bound list drops the removed entries from the selection
            // while this runs, looping over the live collection would throw.
            foreach (var iKey in SelectedIgnoredRegistryKeys.ToArray())
            {
                IgnoredRegistryKeys.Remove(iKey);
            }
            SelectedIgnoredRegistryKeys.Clear();
            // Setting the flag also starts the background scheduler save from the IsDirty setter.
            IsDirty = true;
        }

        private bool CanRemoveSelectedIgnoredRegistryKeys()
        {
            return SelectedIgnoredRegistryKeys.Any();
        }

        public ICommand ClearIgnoredRegistryKeysCommand
        {
            get
            {
                return _clearIgnoredRegistryKeysCommand ?? (_clearIgnoredRegistryKeysCommand = new DelegateCommand(ClearIgnoredRegistryKeys, CanClearIgnoredRegistryKeys));
            }
        }

        /// <summary>
        /// Empties both the list and its selection, then marks the model dirty.
        /// </summary>
        private void ClearIgnoredRegistryKeys()
        {
            if (!CanClearIgnoredRegistryKeys())
            {
                throw new InvalidOperationException();
            }
            // The selection is cleared first, so it never points at entries that have already left
            // the list.
            SelectedIgnoredRegistryKeys.Clear();
            IgnoredRegistryKeys.Clear();
            IsDirty = true;
        }

        private bool CanClearIgnoredRegistryKeys()
        {
            return IgnoredRegistryKeys.Any();
        }


        /// <summary>
        /// Loaded from the IgnoredRegistryValues setting and written back by SaveSettings. It is
        /// handled the same way as IgnoredRegistryKeys.
        /// </summary>
        public ObservableCollection<string> IgnoredRegistryValues { get; private set; }
        public ObservableCollection<string> SelectedIgnoredRegistryValues { get; private set; }
        public ICommand RemoveSelectedIgnoredRegistryValuesCommand
        {
            get
            {
                return _removeSelectedIgnoredRegistryValuesCommand ?? (_removeSelectedIgnoredRegistryValuesCommand = new DelegateCommand(RemoveSelectedIgnoredRegistryValues, CanRemoveSelectedIgnoredRegistryValues));
            }
        }

        private void RemoveSelectedIgnoredRegistryValues()
        {
            if (!CanRemoveSelectedIgnoredRegistryValues())
            {
                throw new InvalidOperationException();
            }
            // Works on a copy of the selection, for the same reason as the registry keys loop.
            foreach (var iValue in SelectedIgnoredRegistryValues.ToArray())
            {
                IgnoredRegistryValues.Remove(iValue);
            }
            SelectedIgnoredRegistryValues.Clear();
            IsDirty = true;
        }

        private bool CanRemoveSelectedIgnoredRegistryValues()
        {
            return SelectedIgnoredRegistryValues.Any();
        }

        public ICommand ClearIgnoredRegistryValuesCommand
        {
            get
            {
                return _clearIgnoredRegistryValuesCommand ?? (_clearIgnoredRegistryValuesCommand = new DelegateCommand(ClearIgnoredRegistryValues, CanClearIgnoredRegistryValues));
            }
        }

        private void ClearIgnoredRegistryValues()
        {
            if (!CanClearIgnoredRegistryValues())
            {
                throw new InvalidOperationException();
            }
            SelectedIgnoredRegistryValues.Clear();
            IgnoredRegistryValues.Clear();
            IsDirty = true;
        }

        private bool CanClearIgnoredRegistryValues()
        {
            return IgnoredRegistryValues.Any();
        }


        /// <summary>
        /// The raw text the user typed. It only raises a change; AddIgnoredKeysCommand watches it
        /// to re-evaluate whether it can run.
        /// </summary>
        public string IgnoredKeysInput
        {
            get { return _ignoredKeysInput; }
            set
            {
                SetProperty(ref _ignoredKeysInput, value);
            }
        }

        /// <summary>
        /// SaveSettings writes this into the IgnoredKeys setting only when the collection is not
        /// null.
        /// </summary>
        public ObservableCollection<string> IgnoredKeys { get; private set; }

        public ICommand AddIgnoredKeysCommand
        {
            // The command is enabled only while IgnoredKeysInput has text.
            get { return _addIgnoredKeysCommand ?? (_addIgnoredKeysCommand = new DelegateCommand(AddIgnoredKeys, CanAddIgnoredKeys).ObservesProperty(() => IgnoredKeysInput)); }
        }

        /// <summary>
        /// Splits the input on spaces, removes duplicates and keys already listed (ignoring case),
        /// and adds the rest. Example: input "A a B" with B already listed gives candidates [A, B]
        /// and the new key [A], so one key is added and the alert reports one already listed.
        /// </summary>
        private async void AddIgnoredKeys()
        {
            if (!CanAddIgnoredKeys())
            {
                throw new InvalidOperationException();
            }

            // Distinct keeps the first spelling of keys that differ only in case. Repeated spaces
            // produce no empty entries.
            var newKeysCandidates = _ignoredKeysInput.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.InvariantCultureIgnoreCase).ToList();
            // Keys already in IgnoredKeys are dropped, ignoring case, so "ABC" is not added next
            // to "abc".
            var newUniqueKeys = newKeysCandidates.Except(IgnoredKeys, StringComparer.InvariantCultureIgnoreCase).ToList();

            // add not already ignored keys
            if (newUniqueKeys.Count() > 0)
            {
                IgnoredKeys.AddRange(newUniqueKeys);
                // look on which have been skipped
                if (newKeysCandidates.Count() - newUniqueKeys.Count() > 0)
                {
                    // The count passed to the alert is the number of distinct candidates that were
                    // already listed.
                    await _userInteractionService.ShowAlertAsync(Loc.P("Legacy.IgnoreList.SomeAlreadyListed", newKeysCandidates.Count() - newUniqueKeys.Count()),
                                            Loc.T("Legacy.Dialog.Information"));
                }
            }
            else
            {
                await _userInteractionService.ShowAlertAsync(Loc.T("Legacy.IgnoreList.AllAlreadyListed"), Loc.T("Legacy.Dialog.Information"));
            }
            // Runs after the alerts have been awaited. The save started by the IsDirty setter
            // therefore follows the user's acknowledgement.
            IsDirty = true;
        }

        private bool CanAddIgnoredKeys()
        {
            // Whitespace-only input counts as text here. The split above then yields no keys, and
            // the "all already listed" alert appears.
            return !String.IsNullOrEmpty(_ignoredKeysInput);
        }

        public ObservableCollection<string> SelectedIgnoredKeys { get; set; }
        public ICommand RemoveSelectedIgnoredKeysCommand
        {
            get
            {
                return _removeSelectedIgnoredKeysCommand ?? (_removeSelectedIgnoredKeysCommand = new DelegateCommand(RemoveSelectedIgnoredKeys, CanRemoveSelectedIgnoredKeys));
            }
        }

        private void RemoveSelectedIgnoredKeys()
        {
            if (!CanRemoveSelectedIgnoredKeys())
            {
                throw new InvalidOperationException();
            }
            foreach (var iKey in SelectedIgnoredKeys.ToArray())
            {
                IgnoredKeys.Remove(iKey);
            }
            SelectedIgnoredKeys.Clear();
            IsDirty = true;
        }

        private bool CanRemoveSelectedIgnoredKeys()
        {
            return SelectedIgnoredKeys.Any();
        }



        public ICommand ClearIgnoredKeysCommand
        {
            get
            {
                return _clearIgnoredKeysCommand ?? (_clearIgnoredKeysCommand = new DelegateCommand(ClearIgnoredKeys, CanClearIgnoredKeys));
            }
        }

        private void ClearIgnoredKeys()
        {
            if (!CanClearIgnoredKeys())
            {
                throw new InvalidOperationException();
            }
            SelectedIgnoredKeys.Clear();
            IgnoredKeys.Clear();
            IsDirty = true;
        }

        private bool CanClearIgnoredKeys()
        {
            return IgnoredKeys.Any();
        }


        /// <summary>
        /// The single list behind the Ignore List view. Each item's Type text (File, Folder,
        /// Registry Key, Cookie, Program) decides where that entry is persisted.
        /// </summary>
        public ObservableCollection<IgnoredItemViewModel> IgnoredItems
        {
            get { return _ignoredItems; }
            set
            {
                SetProperty(ref _ignoredItems, value);
            }
        }

        /// <summary>
        /// Moves the CollectionChanged handler from the old collection to the new one, so only the
        /// current selection drives RemoveIgnoredItemsCommand.
        /// </summary>
        public ObservableCollection<IgnoredItemViewModel> SelectedIgnoredItems
        {
            get { return _selectedIgnoredItems; }
            set
            {
                if (_selectedIgnoredItems != null) _selectedIgnoredItems.CollectionChanged -= _selectedIgnoredItems_CollectionChanged;
                SetProperty(ref _selectedIgnoredItems, value);
                if (_selectedIgnoredItems != null) _selectedIgnoredItems.CollectionChanged += _selectedIgnoredItems_CollectionChanged;
            }
        }

        void _selectedIgnoredItems_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Re-queries whether Remove can run. It is enabled only while at least one item is
            // selected.
            _removeIgnoredItemsCommand.RaiseCanExecuteChanged();
        }

        public System.Windows.Input.ICommand ChooseIgnoredFileCommand
        {
            get { return _chooseIgnoredFileCommand ?? (_chooseIgnoredFileCommand = new DelegateCommand(ChooseIgnoredFile, CanChooseIgnoredFile)); }
        }

        public System.Windows.Input.ICommand SetExcludedCookieCommand
        {
            get
            {
                return _setExcludedCookieCommand ?? (_setExcludedCookieCommand = new DelegateCommand(SetExcludedCookie, CanSetExcludedCookie));
            }
        }

        bool CanSetExcludedCookie()
        {
            return true;
        }

        /// <summary>
        /// Offers the sites found by AccountProtection.CookieSites as choices. If reading them
        /// throws or runs out of time, the picker gets null instead. The chosen sites are trimmed
        /// and lower-cased before they become Cookie items.
        /// </summary>
        void SetExcludedCookie()
        {

			// Bounded: reading the sites that store cookies can be slow,
			// so it gives up after five seconds.
			List<string> cookieSites = null;
			try
			{
				// Allows five seconds with no cancellation token. Any exception from the bounded
				// run leaves cookieSites null.
				cookieSites = Bounded.Run<List<string>>(
					() => AccountProtection.CookieSites(null, null),
					TimeSpan.FromSeconds(5), System.Threading.CancellationToken.None, null,
					"cookie sites");
			}
			catch (Exception) { }

			// let the user pick the sites whose cookies are kept
			List<string> toExclude = Views.NewUi.IgnoreAddWindow.Ask(Views.NewUi.IgnoreAddWindow.Kind.Website, cookieSites);
			// A null result means the picker was cancelled, so nothing is added.
			if (toExclude == null) return;
			foreach (var excludedCookie in toExclude)
			{
				// Lower-casing here matches the form kept in the exclusion service, so later
				// removal finds the same entry.
				AddToIgnoreList("Cookie", excludedCookie.Trim().ToLower());
			}
        }

        void ChooseIgnoredFile()
        {
            // The picker returns the chosen paths, or null when it is closed without a choice.
            List<string> toIgnore = Views.NewUi.IgnoreAddWindow.Ask(Views.NewUi.IgnoreAddWindow.Kind.File);
            if (toIgnore == null) return; // cancelled
            foreach (var ignoredFile in toIgnore)
            {
                AddToIgnoreList("File", ignoredFile);
            }
        }

        //drag and drop files and folders onto the Ignore List
        public void AddDroppedToIgnoreList(IEnumerable<string> paths)
        {
            // A null sequence is treated as empty. Each path is tested as a folder first, then as
            // a file, and a path that exists as neither is skipped.
            foreach (var path in paths ?? Enumerable.Empty<string>())
            {
                if (Directory.Exists(path)) AddToIgnoreList("Folder", path);
                else if (File.Exists(path)) AddToIgnoreList("File", path);
            }
        }

        bool CanChooseIgnoredFile()
        {
            return true;
        }

        public System.Windows.Input.ICommand ChooseIgnoredFolderCommand
        {
            get { return _chooseIgnoredFolderCommand ?? (_chooseIgnoredFolderCommand = new DelegateCommand(ChooseIgnoredFolder, CanChooseIgnoredFolder)); }
        }

        void ChooseIgnoredFolder()
        {
            // Same flow as ChooseIgnoredFile, but the chosen paths are added as Folder items.
            List<string> toIgnore = Views.NewUi.IgnoreAddWindow.Ask(Views.NewUi.IgnoreAddWindow.Kind.Folder);
            if (toIgnore == null) return; // cancelled
            foreach (var ignoredFile in toIgnore)
            {
                AddToIgnoreList("Folder", ignoredFile);
            }
        }

        bool CanChooseIgnoredFolder()
        {
            return true;
        }

        public System.Windows.Input.ICommand ChooseIgnoredKeysCommand
        {
            get { return _chooseIgnoredKeysCommand ?? (_chooseIgnoredKeysCommand = new DelegateCommand(ChooseIgnoredKeys, CanChooseIgnoredKeys)); }
        }

        void ChooseIgnoredKeys()
        {
            // The chosen keys become Registry Key items, which AddToIgnoreList saves into the
            // IgnoredKeys setting.
            List<string> toIgnore = Views.NewUi.IgnoreAddWindow.Ask(Views.NewUi.IgnoreAddWindow.Kind.RegistryKey);
            if (toIgnore == null) return; // cancelled
            foreach (var ignoredKey in toIgnore)
            {
                AddToIgnoreList("Registry Key", ignoredKey);
            }
        }

        bool CanChooseIgnoredKeys()
        {
            return true;
        }

        public System.Windows.Input.ICommand RemoveIgnoredItemsCommand
        {
            get { return _removeIgnoredItemsCommand ?? (_removeIgnoredItemsCommand = new DelegateCommand(DeleteIgnoredItemsCommand, CanDeleteIgnoredItemsCommand)); }
        }

        /// <summary>
        /// Copies the selection before clearing it. RemoveFromIgnoreList still needs the items, and
        /// once the selection is cleared it would be empty.
        /// </summary>
        void DeleteIgnoredItemsCommand()
        {
            var removed = SelectedIgnoredItems.ToList();
            SelectedIgnoredItems.Clear();
            RemoveFromIgnoreList(removed);
        }

        public System.Windows.Input.ICommand RemoveIgnoredItemCommand
        {
            // Removes the single item passed as the command parameter, and does nothing when that
            // parameter is null. The current selection is left as it is.
            get { return _removeIgnoredItemCommand ?? (_removeIgnoredItemCommand = new DelegateCommand<IgnoredItemViewModel>(item => { if (item != null) RemoveFromIgnoreList(new[] { item }); })); }
        }

        // Ignore list add page: pick programs installed on the PC (or type
        // one) and add them to the Ignore List.
        public System.Windows.Input.ICommand ChooseIgnoredProgramCommand
        {
            get { return _chooseIgnoredProgramCommand ?? (_chooseIgnoredProgramCommand = new DelegateCommand(() =>
            {
                // The names of installed programs become the choices in the picker. The user can
                // also type a name.
                var installed = Utils.IgnoreActions.InstalledProgramNames();
                var toIgnore = Views.NewUi.IgnoreAddWindow.Ask(Views.NewUi.IgnoreAddWindow.Kind.Program, installed);
                if (toIgnore == null) return; // cancelled
                // Names are trimmed and blank ones are dropped before they are added as Program
                // items.
                foreach (var name in toIgnore.Select(n => n.Trim()).Where(n => n.Length > 0))
                {
                    AddToIgnoreList("Program", name);
                }
            })); }
        }

        //programId is only used for program entries; the other types don't need it
        public async void AddToIgnoreList(string type, string path, bool neverUpdate = true, string skipVersion = null, string programId = null)
        {
            // Empty or whitespace paths are ignored before any approval is asked for.
            if (string.IsNullOrWhiteSpace(path)) return;
            // Every addition must first pass ProtectionChanges.Approve with a reason text. When it
            // returns false, NotApprovedNotice is invoked if it is set, and nothing is added.
            if (!Services.Admin.ProtectionChanges.Approve("adding to the Ignore List"))
            { Services.Admin.ProtectionChanges.NotApprovedNotice?.Invoke(); return; }
            try
            {
                // an item already listed is left as it is - except a program,
                // whose entry is replaced
                var existingItem = IgnoredItems.FirstOrDefault(i => i.Type == type && string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase));
                if (existingItem != null && type != "Program") return;
                if (existingItem != null) IgnoredItems.Remove(existingItem);

                var newItem = new IgnoredItemViewModel { Type = type, Path = path, Id = programId };
                switch (type)
                {
                    case "Program":
                        // The program entry is stored by id, name, never-update flag and skipped
                        // version.
                        Services.Reporsitories.IgnoredPrograms.Add(programId, path, neverUpdate, skipVersion);
                        // Example: with neverUpdate false and skipVersion "2.1", the Detail reads
                        // "Skip version 2.1 only".
                        newItem.Detail = neverUpdate ? "Never update" : "Skip version " + skipVersion + " only";
                        break;
                    case "Cookie":
						// The exclusion service receives a trimmed, lower-cased site, while the
						// list item keeps the path exactly as it was passed in.
						_cookieExclusionListService.ExcludedCookies.Add(path.Trim().ToLower());
                        newItem.Detail = "Always keep";
                        break;
                    default:
                        newItem.Detail = "Always skip";
                        break;
                }
                // The item joins the list before any store is written. A failure in the steps
                // below therefore leaves it visible but not persisted.
                IgnoredItems.Add(newItem);

                // File and folder paths are kept as one list. On each change that list is cleared
                // and rewritten in full from IgnoredItems, not appended to.
                if (type == "File" || type == "Folder")
                {
                    RegistryUtils.ClearIgnoredFilesSettings();//clear ignore file settings
                    RegistryUtils.SaveIgnoredFilesSettings(IgnoredItems.Where(s => s.Type == "File" || s.Type == "Folder").Select(s => s.Path).ToList());//save ignored files settings
                }
                else if (type == "Registry Key")
                {
                    // Registry Key items replace the whole IgnoredKeys setting, which is then
                    // saved. Cookies and programs have already been stored through their own
                    // services above.
                    _applicationSettings.IgnoredKeys = IgnoredItems.Where(i => i.Type == "Registry Key").Select(i => i.Path).ToList();
                    await _applicationSettings.Save();
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the caller is not told about the
                // failure.
                _logger.Error("[AddToIgnoreList] " + ex.Message);
            }
        }

        /// <summary>
        /// Removes each item from the list. A cookie also leaves the exclusion service, in
        /// lower-cased form, and a program leaves the program list by id and name. The file, folder
        /// and registry key stores are then rewritten, whatever types were removed.
        /// </summary>
        async void RemoveFromIgnoreList(IEnumerable<IgnoredItemViewModel> toRemove)
        {
            // a cookie also leaves the exclusion list and a program the
            // program list; everything else just leaves the list
            foreach (var item in toRemove.ToList())
            {
                IgnoredItems.Remove(item);
                if (item.Type == "Cookie")
					_cookieExclusionListService.ExcludedCookies.Remove(item.Path.Trim().ToLower());
                else if (item.Type == "Program")
                    Services.Reporsitories.IgnoredPrograms.Remove(item.Id, item.Path);
            }

            // The file and folder list is rewritten from whatever remains in IgnoredItems, so
            // entries removed above disappear from storage too.
            RegistryUtils.ClearIgnoredFilesSettings();//clear ignore file settings
            RegistryUtils.SaveIgnoredFilesSettings(IgnoredItems.Where(s => s.Type == "File" || s.Type == "Folder").Select(s => s.Path).ToList());//save ignored files settings
            // IgnoredKeys is rebuilt from the remaining Registry Key items and saved. Because this
            // runs as async void, callers do not wait for the save.
            _applicationSettings.IgnoredKeys = IgnoredItems.Where(i => i.Type == "Registry Key").Select(i => i.Path).ToList();
            await _applicationSettings.Save();
        }

        bool CanDeleteIgnoredItemsCommand()
        {
            return SelectedIgnoredItems.Any();
        }

        /// <summary>
        /// These values are read straight from the statistics engine. RefreshScanStats raises their
        /// change notifications once the engine has refreshed.
        /// </summary>
        public DateTime? LastScanTime
        {
            get { return _statisticsEngine.LastScanTime; }
        }

        public int ErrorsToDate
        {
            get { return _statisticsEngine.ErrorsToDate; }
        }

        public int ErrorsClearedToDate
        {
            get { return _statisticsEngine.ErrorsClearedToDate; }
        }

        public int TotalScans
        {
            get { return _statisticsEngine.TotalScans; }
        }

        public ObservableCollection<StatisticsModel> Statistics
        {
            get { return _statisticsEngine.Statistics; }
        }

        /// <summary>
        /// Created on first read over the Statistics collection, sorted by SortIndex and grouped by
        /// Category. The same view is returned on every later read.
        /// </summary>
        public System.ComponentModel.ICollectionView StatisticsView
        {
            get
            {
                if (_statisticsView == null)
                {
                    _statisticsView = CollectionViewSource.GetDefaultView(Statistics);
                    _statisticsView.SortDescriptions.Add(new System.ComponentModel.SortDescription("SortIndex", ListSortDirection.Ascending));
                    _statisticsView.GroupDescriptions.Add(new PropertyGroupDescription("Category"));
                }
                return _statisticsView;
            }
        }

        public ICommand RefreshScanStatsCmd
        {
            get
            {
                // The async lambda runs without being awaited by the command. The constructor
                // triggers it once.
                return _refreshScanStatsCommand ?? (_refreshScanStatsCommand = new DelegateCommand(async () =>
                {
                    await RefreshScanStats();
                }, CanRefreshScanStats));
            }
        }

        public ICommand ExportCleanHistoryCommand
        {
            get
            {
                return _exportCleanHistoryCommand ?? (_exportCleanHistoryCommand = new DelegateCommand(async () =>
                {
                    await ExecuteExportCleanHistoryCommand();
                }, CanExecuteExportCleanHistoryCommand));
            }
        }

        private async Task RefreshScanStats()
        {
            if (!CanRefreshScanStats())
            {
                throw new InvalidOperationException();
            }

            // Change notifications are raised only after the engine's refresh finishes, so the
            // bindings re-read fresh values.
            await _statisticsEngine.Refresh();
            OnPropertyChanged(() => LastScanTime);
            OnPropertyChanged(() => ErrorsToDate);
            OnPropertyChanged(() => ErrorsClearedToDate);
            OnPropertyChanged(() => TotalScans);
            OnPropertyChanged(() => Statistics);
        }

        private bool CanRefreshScanStats()
        {
            return true;
        }

        /// <summary>
        /// Asks for a file path and writes one section per scan. Each section has a header followed
        /// by one line per cleaned item. The report is then shown as saved and opened with its
        /// default program.
        /// </summary>
        async private Task ExecuteExportCleanHistoryCommand()
        {
            var reportFilePath = await _interactionService.GetSaveFilePathAsync();
            // A null path means the save dialog was cancelled, so nothing is written.
            if (reportFilePath != null)
            {
                // Grouping, formatting and writing run on a thread-pool thread, so a long history
                // does not block the UI.
                await Task.Run(() =>
                {
                    // Items are grouped by ScanId, and the groups are ordered by the timestamp of
                    // their first item.
                    var history = _cleanHistroyRepository.GetCleanHistory()
                                                         .GroupBy(i => i.ScanId)
                                                         .OrderBy(g => g.FirstOrDefault().TimeStamp);
                    var stringBuilder = new StringBuilder();
                    foreach (var scanGroup in history)
                    {
                        stringBuilder.AppendFormat("=============== SCAN {0} ===============",
                                                   scanGroup.FirstOrDefault().TimeStamp);
                        stringBuilder.AppendLine();

                        foreach (var group in scanGroup)
                        {
                            // Each line reads, for example, "[TypeName] [timestamp] [Root] [Empty]
                            // > item name". An empty root category or category is written as
                            // "Empty".
                            stringBuilder.AppendFormat("[{0}] [{1}] [{2}] [{3}] > {4}",
                                                        Enum.GetName(typeof(ScanCleanHistoryItemType), group.Type),
                                                        group.TimeStamp,
                                                        String.IsNullOrEmpty(group.RootCategory) ? "Empty" : group.RootCategory,
                                                        String.IsNullOrEmpty(group.Category) ? "Empty" : group.Category,
                                                        group.Name
                                                        );
                            stringBuilder.AppendLine();
                        }
                        // Two newline characters separate each scan section from the next.
                        stringBuilder.Append("\n\n");
                    }
                    // An existing file at the chosen path is replaced.
                    try { File.WriteAllText(reportFilePath, stringBuilder.ToString()); }
                    catch (Exception ex) { _logger.Error("[ExportCleanHistory] " + ex.Message); return; }
                    // The dialog and the opening of the file are sent through the dispatcher,
                    // because this code runs off the UI thread.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Opening the report through the shell is best effort; any failure there
                        // is ignored.
                        FennolinMessageBox.ShowDialog("Report Exported", "Clean history report has been saved.", "", FennoLinMessageBoxType.OK, "OK", false, false, "", null, 600, 265, TextAlignment.Center, null, null);
                        // Open the saved report.
                        try { Process.Start(reportFilePath); } catch (Exception) { }
                    });
                });
            }
        }

        private bool CanExecuteExportCleanHistoryCommand()
        {
            return true;
        }


        public IAboutViewModel About
        {
            // On the first read this resolves the lazy value. A value passed to the setter
            // replaces it and is returned from then on.
            get { return _about ?? (_about = _aboutLazy?.Value); }
            set { SetProperty(ref _about, value); }
        }

        public IContactViewModel Help
        {
            get { return _help ?? (_help = _helpLazy?.Value); }
            set { SetProperty(ref _help, value); }
        }

        public AppUpdateMainViewModel Update
        {
            get { return _update; }
            set { SetProperty(ref _update, value); }
        }

        public bool UpdateSelected
        {
            get
            {
                return _updateSelected;
            }
            set
            {
                SetProperty(ref _updateSelected, value);
            }
        }

        public ISubscriptionViewModel Subscription
        {
            get
            {
                return subscription ?? (subscription = _subscriptionLazy?.Value);
            }
            set
            {
                SetProperty(ref subscription, value);
            }
        }

        /// <summary>
        /// Resolved once from the container on first use, then cached.
        /// </summary>
        public IRegisterViewModel RegisterVM
        {
            get
            {
                if (_registerVM == null)
                {
                    IContainer container = ServiceLocator.Current.GetInstance<IContainer>();
                    _registerVM = container.Resolve<IRegisterViewModel>();
                }

                return _registerVM;
            }
        }

        #region DelegateCommands
        public ICommand SaveCommand
        {
            // Passes null to Save, so the dirty check, the time clash check and the confirmation
            // popup all apply. Through ObservesProperty the command re-checks CanSave whenever
            // IsDirty is notified.
            get { return _saveCommand ?? (_saveCommand = new DelegateCommand(async () => { await Save(null); }, CanSave).ObservesProperty(() => IsDirty)); }
        }


        private void ExecuteBuyProduct()
        {
            if (!CanExecuteBuyProduct())
            {
                throw new InvalidOperationException();
            }
            // Opens the purchase link constant with source and detail tags appended. The second
            // argument is the localized text telling the user where to go.
            ProcessUtils.StartDownloadBrowser(Constants.BUY_NOW_LINK + "?src=popup01&dtls=settings", Loc.F("Legacy.Browser.PleaseGoTo", Constants.BUY_NOW_LINK), true);
        }

        private bool CanExecuteBuyProduct()
        {
            return true;
        }

        /// <summary>
        /// Reads the code from notification. A non-empty code is sent to doRegistration, the
        /// reminders are brought in line with the new status, and the result text is shown. If the
        /// status is then RegisteredPaid, the shell hides its register button. The activation window is
        /// closed in both cases.
        /// </summary>
        private void ExecuteRegisterProduct()
        {
            if (!CanExecuteRegisterProduct())
            {
                throw new InvalidOperationException();
            }

            var code = notification.ActivationCode;
            if (code != null && code.ToString().Length > 0)
            {
                SubscriptionUtils sub = new SubscriptionUtils();
                var result = sub.doRegistration(code);
				_reminderService.UpdateRemindersByProductRegistrationStatus();
                
				MessageBox.Show(result, "Registration", MessageBoxButton.OK, MessageBoxImage.Asterisk);

                // Registration is checked again with the entered code before the shell's register
                // button is hidden.
                if (sub.getRegistrationStatus(code, false) == RegistrationResponseTypes.RegisteredPaid)
                {
                    IContainer container = ServiceLocator.Current.GetInstance<IContainer>();
                    IShellViewModel shell = container.Resolve<IShellViewModel>();
                    shell.IsRegisterButtonVisible = false;
                }

                CloseWindow("Activation Code Required");
            }
        }


        /// <summary>
        /// Returns the window that holds the keyboard focus. It returns null when nothing has focus
        /// or the focused element is not a Control.
        /// </summary>
        public static Window GetCurrentFocusedWindow()
        {
            Window focusedWindow = null;
            System.Windows.Controls.Control focusedControl = Keyboard.FocusedElement as System.Windows.Controls.Control;
            if (focusedControl != null) focusedWindow = Window.GetWindow(focusedControl);
            return focusedWindow;
        }

        /// <summary>
        /// Closes every open window whose title contains the given text, so more than one window
        /// may close.
        /// </summary>
        public static void CloseWindow(string title)
        {
            foreach (Window item in Application.Current.Windows)
            {
                if (item != null)
                {
                    if (item.Title.Contains(title))
                        item.Close();
                }
            }
        }

        private bool CanExecuteRegisterProduct()
        {
            return true;
        }

        /// <summary>
        /// When <see cref="QuietSave"/> is set, <see cref="Save"/> persists without the "Settings Saved" confirmation popup.
        /// </summary>
        public bool QuietSave { get; set; }

        /// <summary>
        /// Without a parameter the call must come from a dirty state, and it is refused when the
        /// scan and tune-up times clash. When registered, the paid settings are saved first. The
        /// free settings are always saved. A confirmation is then shown unless a parameter was
        /// passed or QuietSave is set.
        /// </summary>
        public async Task Save(bool? param) //param is true when called from scheduler settings
        {
            // Callers that pass any value, true or false, skip both this check and the time clash
            // check below.
            if (!CanSave() && !param.HasValue)
            {
                throw new InvalidOperationException();
            }

            // When the times clash, the user sees the same-time advice and nothing is saved.
            if (AreAutoTuneupAndScanTimesEqual() && !param.HasValue)
            {
                Views.NewUi.NewUiMessage.Show(Loc.T("Legacy.Settings.SameTimeTitle"), Loc.T("Legacy.Settings.SameTimeMessage"), Loc.T("Legacy.Settings.SameTimeAdvice"));
                return;
            }

            _logger.Trace("[Settings] Saving settings...");
            SubscriptionUtils sub = new SubscriptionUtils();

            // The paid settings are written only while the registration is valid.
            if (sub.getRegistrationStatus(String.Empty, false) == RegistrationResponseTypes.RegisteredPaid)
            {
                _logger.Trace("[Settings] Saving settings+++");
                await SaveSettings();
            }

            //save only free settings for all versions
            _logger.Trace("[Settings] Saving free settings+++");
            // Runs whatever the registration state, so the free settings are stored in every
            // version.
            await SaveFreeVersionSettings(false);

            if (!param.HasValue && !QuietSave) //show confirmation of settings save (confirmation is not needed if the call was from scheduler settings)
            {
                MessageBox.Show(Loc.T("Legacy.Settings.Saved"), Loc.T("Legacy.Settings.SavedTitle"), MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None, Rtl.MessageBoxOptions);
            }
            _logger.Trace("[Settings] Saving settings---");

            // Diagnostic entries are written only when log reports are on. They name the version,
            // operating system, machine, Windows user and administrator status.
            if (EnableLogReports)
            {
                VersionUtils utils = new VersionUtils(_logger);

                _logger.Info("[SettingsViewModel.Save] DraleRel Version " + utils.getCurrentVersion()?.ToString());
                _logger.Info("[SettingsViewModel.Save] Platform: " + OSInfo.Name + " " +
                             OSInfo.Edition + " " +
                             OSInfo.Bits + "bit " +
                             OSInfo.ServicePack + " " +
                             OSInfo.VersionString);
                try
                {
                    var WinIdentity = WindowsIdentity.GetCurrent();
                    _logger.Info("[SettingsViewModel.Save] PC Name: " + Environment.MachineName);
                    _logger.Info("[SettingsViewModel.Save] Windows User: " + WinIdentity.Name);
                    WindowsPrincipal w = new WindowsPrincipal(WinIdentity);
                    // Checks whether the current Windows identity is in the built-in
                    // Administrators role.
                    bool admin = w.IsInRole(WindowsBuiltInRole.Administrator);
                    _logger.Info("[SettingsViewModel.Save] Admin privileges: " + (admin ? "YES" : "NO"));

                }
                catch (Exception e)
                {
                    _logger.Error("[ShellViewModel.constructor] Init Exception", e);
                }
            }
        }

        /// <summary>
        /// Reads the stored preferences and the ignore list again, so everything shown from them
        /// follows a change made elsewhere.
        /// </summary>
        public void Refresh()
        {
            LoadSettings();
            OnPropertyChanged(string.Empty);
        }

        private bool CanSave()
        {
            // Save can run only while changes are pending.
            return IsDirty;
        }

        public DelegateCommand<bool?> SaveSchedulerCommand
        {
            get
            {
                // The parameter is forwarded both to SaveScheduler and to CanSaveScheduler. The
                // command re-checks whether it can run whenever IsDirty is notified.
                return _saveSaveCommand ?? (_saveSaveCommand = new DelegateCommand<bool?>(async p => { await SaveScheduler(p); }, p => CanSaveScheduler(p)).ObservesProperty(() => IsDirty));
            }
        }

        /// <summary>
        /// Saves the scheduler settings only while the registration is valid, and then refreshes
        /// every summary string. A null parameter enables the time clash check, the clearing of the
        /// dirty flag and the confirmation popup. The background saves always pass true, which
        /// skips all three.
        /// </summary>
        public async Task SaveScheduler(bool? param) //param is true when called from scheduler settings
        {
            if (AreAutoTuneupAndScanTimesEqual() && !param.HasValue)
            {
                Views.NewUi.NewUiMessage.Show(Loc.T("Legacy.Settings.SameTimeTitle"), Loc.T("Legacy.Settings.SameTimeMessage"), Loc.T("Legacy.Settings.SameTimeAdvice"));
                return;
            }

            SubscriptionUtils sub = new SubscriptionUtils();

            // When unregistered nothing happens, and no message is shown either.
            if (sub.getRegistrationStatus(String.Empty, false) == RegistrationResponseTypes.RegisteredPaid)
            {
                _logger.Trace("[Settings] Saving settings+++");
                // The parameter is passed on. SaveSchedulerSettings clears the dirty flag only
                // when it is null.
                await _schedulerSaveLock.WaitAsync();
                try
                {
                    await SaveSchedulerSettings(param);
                }
                finally
                {
                    _schedulerSaveLock.Release();
                }
                OnPropertyChanged("SchedulerScanString");
                OnPropertyChanged("SchedulerUpdateString");
                OnPropertyChanged("SchedulerTuneupString");
                OnPropertyChanged("SchedulerShredString");
                OnPropertyChanged("SchedulerUninstallString");
                OnPropertyChanged("SchedulerServicesString");

                if (!param.HasValue && !QuietSave) //show confirmation of settings save (confirmation is not needed if the call was from scheduler settings)
                {
                    MessageBox.Show(Loc.T("Legacy.Settings.Saved"), Loc.T("Legacy.Settings.SavedTitle"), MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None, Rtl.MessageBoxOptions);
                }
            }
        }

        public bool CanSaveScheduler(bool? param)
        {
            // Requires pending changes, either here or in the update settings view model, together
            // with the activation state read at construction.
            return (IsDirty || Update.UpdateSettingsViewModel.IsDirty) && IsActivated;
        }


        #endregion
        #endregion
        #region private members
        #region Properties

        /// <summary>
        /// Maps ScheduledAction ints to display text. The AutoScanActions property exposes it.
        /// </summary>
        private Dictionary<int, string> _autoScanActions;
        private Dictionary<int, string> _autoTuneupActions;
        private bool _newServicePopupEnabled;
        private int _selectedScanHour;
        private int _selectedTuneupHour;
        private int _selectedScanMinute;
        private int _selectedTuneupMinute;
        private string _selectedScanAMPM;
        private string _selectedTuneupAMPM;
        private bool _autoScanWhenIdle;
        private bool _autoTuneupWhenIdle;
        private bool _isScanSchedulingEnabled;
        private DateTime _autoScanStartDate;
        private int _autoScanDaysInterval;
        private int _autoScanAction;
        private int _autoScanMissedTaskAction;
        private bool _subscriptionExpiredNotification;
        private Dictionary<ShredType, string> _fileDeleteOptions;
        private ShredType _fileDeleteOption;

        private Dictionary<MonitoringAction, string> _monitoringActions;
        private MonitoringAction _selectedMonitoringAction;
        private string _smartScanCleanUnit;
        private double _smartScanCleanSize;
        private bool _isSmartScanCleanEnabled;

        private Visibility _saveVisibilityState;
        /// <summary>
        /// The tab flags all start false, except that the constructor selects the update tab.
        /// </summary>
        private bool _schedulerSelected = false;
        private bool _registryBackupSelected = false;
        private bool _ignoredObjectsSelected = false;
        private bool _historySelected = false;
        private bool _aboutSelected = false;
        private bool _helpSelected = false;
        private bool subscriptionsSelected = false;
        private bool _upgradeSelected;
        private bool _isAutoRunOnStartup;
        private bool _disableScanNotifications;

        private bool _enableUpdateNotifications;
        private bool _enableAutoUpdate;
        private bool _enableLogReports;
        private bool _enableSilentBugReporting;
        private bool _enableScanNotifications;
        private bool _enableUninstallProgramNotification;
        private bool _enableUninstallCleanProgramNotification;
        private bool _enableSmartScanNotification;
        private bool _enableRightClickShredder;
        private bool _isCloseAfterRepair;
        private bool _isAutoRepairAfterScan;
        private bool _isTuneupSchedulingEnabled;
        private DateTime _autoTuneupStartDate;
        private int _autoTuneupDaysInterval;
        private int _autoTuneupAction;
        private int _autoTuneupMissedTaskAction;
        private bool _enableTuneupNotification;
        /// <summary>
        /// May be null. BuildDrives guards against that before asking it about SSDs.
        /// </summary>
        private readonly Services.Interfaces.HardwareMonitor.IHardwareMonitorService _hardwareMonitorForDrives;

        
        private bool _settingsSelected = false;
        private DelegateCommand _removeSelectedIgnoredRegistryKeysCommand;
        private DelegateCommand _clearIgnoredRegistryKeysCommand;
        private DelegateCommand _removeSelectedIgnoredRegistryValuesCommand;
        private DelegateCommand _clearIgnoredRegistryValuesCommand;

        private string _ignoredKeysInput;
        private DelegateCommand _addIgnoredKeysCommand;
        private DelegateCommand _removeSelectedIgnoredKeysCommand;
        private DelegateCommand _clearIgnoredKeysCommand;

        private ObservableCollection<IgnoredItemViewModel> _ignoredItems;
        private ObservableCollection<IgnoredItemViewModel> _selectedIgnoredItems;

        // Shredder settings
        private Dictionary<ShredType, string> _driveShredOptions;
        private Dictionary<ShredOperation, string> _shredOperationTypes;

        private DelegateCommand _chooseIgnoredFileCommand;

        private DelegateCommand _setExcludedCookieCommand;
        private DelegateCommand _chooseIgnoredFolderCommand;
        private DelegateCommand _chooseIgnoredKeysCommand;
        private DelegateCommand _removeIgnoredItemsCommand;
        private DelegateCommand<IgnoredItemViewModel> _removeIgnoredItemCommand;
        private DelegateCommand _chooseIgnoredProgramCommand;

        private System.ComponentModel.ICollectionView _statisticsView;

        private DelegateCommand _refreshScanStatsCommand;
        private DelegateCommand _exportCleanHistoryCommand;



        private IAboutViewModel _about;
        private readonly Lazy<IAboutViewModel> _aboutLazy;
        private readonly Lazy<IContactViewModel> _helpLazy;
        private readonly Lazy<ISubscriptionViewModel> _subscriptionLazy;
        private IContactViewModel _help;
        private AppUpdateMainViewModel _update;
        private bool _updateSelected;
        private ISubscriptionViewModel subscription;
        private IRegisterViewModel _registerVM;
        private DelegateCommand _saveCommand;
        private DelegateCommand<bool?> _saveSaveCommand;
        private readonly System.Threading.SemaphoreSlim _schedulerSaveLock = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Load and save paths write this field directly to clear it. That way they skip the
        /// IsDirty setter's background save and notifications.
        /// </summary>
        private bool _isDirty;

        // Schedule mode (Automatic / Custom), stored under this key.
        private const string SETTING_SCHEDULE_MODE = "ScheduleMode";
        /// <summary>
        /// Mirrors the "auto" or "custom" value kept in the registry under the ScheduleMode key. It
        /// is also false when no paid schedule switch applies.
        /// </summary>
        private bool _isAutomaticSchedule;

        /// <summary>
        /// Stays null until Drives is first read, which then builds the list once.
        /// </summary>
        private List<DriveForShredSimpleViewModel> _drives;
        private DelegateCommand<string> _toggleSelectedTabCommand;
        /// <summary>
        /// The drive name stored in settings. SelectedDrive uses it to pick the matching drive on
        /// first read.
        /// </summary>
        private string _selectedDriveName;
        private DelegateCommand _upgradeCommand;
        private DelegateCommand<string> _toggleScheduler;
        private DriveForShredSimpleViewModel _selectedDrive;

        private DateTime _autoShredStartDate;
        private ShredOperation _shredOperationType;
        private ShredType _driveShredOption;
        private int _autoShredDaysInterval;
        private int _selectedShredHour;
        private int _selectedShredMinute;
        private string _selectedShredAMPM;
        private bool _shredWhenIdle;
        private int _autoShredMissedTaskAction;
        private bool _enableRightClickUninstall;
        private bool _isShredSchedulingEnabled;
        #endregion
        #endregion

        #region methods
        /// <summary>
        /// Every assignment, including assigning false or the same value, starts a background
        /// SaveScheduler(true) and raises all six summary strings. With true, SaveScheduler skips
        /// the clash check and the popup, and it saves only while registered.
        /// </summary>
        private bool IsDirty
        {
            get { return _isDirty; }
            set
            {
                SetProperty(ref _isDirty, value);
                // SaveScheduler is handed to Forget instead of being awaited, so the setter
                // returns without waiting for the save.
                (SaveScheduler(true)).Forget("Settings.SaveScheduler");
                OnPropertyChanged("SchedulerScanString");
                OnPropertyChanged("SchedulerUpdateString");
                OnPropertyChanged("SchedulerTuneupString");
                OnPropertyChanged("SchedulerShredString");
                OnPropertyChanged("SchedulerServicesString");
                OnPropertyChanged("SchedulerUninstallString");
            }
        }

	    /// <summary>
	    /// Copies every stored preference into its backing field. It normalizes the missed-task
	    /// actions and the stored time strings, and builds the combined ignore list. It then starts
	    /// or stops the uninstaller service and clears the dirty flag.
	    /// </summary>
	    private void LoadSettings()
        {
            _isScanSchedulingEnabled = _applicationSettings.IsScanSchedulingEnabled;
            _autoScanAction = _applicationSettings.AutoScanAction;
            _autoScanStartDate = _applicationSettings.AutoScanStartDate;
            _autoScanDaysInterval = _applicationSettings.AutoScanDaysInterval;
            _autoScanWhenIdle = _applicationSettings.AutoScanWhenIdle;
            // Any stored value other than SkipWaitForNextScheduledTime becomes RunAtNextLogon. For
            // example, 0 or an unknown 5 both map to RunAtNextLogon.
            _autoScanMissedTaskAction = _applicationSettings.AutoScanMissedTaskAction == (int) ScheduledTaskMissedAction.SkipWaitForNextScheduledTime ? (int) ScheduledTaskMissedAction.SkipWaitForNextScheduledTime : (int) ScheduledTaskMissedAction.RunAtNextLogon;

            _isTuneupSchedulingEnabled = _applicationSettings.IsTuneupSchedulingEnabled;
            _autoTuneupAction = _applicationSettings.AutoTuneupAction;
            _autoTuneupStartDate = _applicationSettings.AutoTuneupStartDate;
            _autoTuneupDaysInterval = _applicationSettings.AutoTuneupDaysInterval;
            _autoTuneupWhenIdle = _applicationSettings.AutoTuneupWhenIdle;
            _autoTuneupMissedTaskAction = _applicationSettings.AutoTuneupMissedTaskAction == (int)ScheduledTaskMissedAction.SkipWaitForNextScheduledTime ? (int)ScheduledTaskMissedAction.SkipWaitForNextScheduledTime : (int)ScheduledTaskMissedAction.RunAtNextLogon;

            _isShredSchedulingEnabled = _applicationSettings.IsShredSchedulingEnabled;
            _selectedDriveName = _applicationSettings.SelectedDrive;
            // Left null on purpose, so SelectedDrive resolves it against the drive list the first
            // time it is read.
            _selectedDrive = null; // Will be selected during display
            // The stored ints are cast to the enums without any range check.
            _driveShredOption = (ShredType)_applicationSettings.DriveShredOption;
            _shredOperationType = (ShredOperation)_applicationSettings.ShredOperationType;
            _autoShredStartDate = _applicationSettings.AutoShredStartDate;
            _selectedShredHour = 1;
            // Only a non-empty text made entirely of digits is parsed. For example, "7" gives 7,
            // while "", "-1" or "7a" keep the default of 1.
            if (!String.IsNullOrEmpty(_applicationSettings.SelectedShredHour) && _applicationSettings.SelectedShredHour.All(Char.IsDigit))
            {
                Int32.TryParse(_applicationSettings.SelectedShredHour, out _selectedShredHour);
            }
            _selectedShredMinute = 1;
            if (!String.IsNullOrEmpty(_applicationSettings.SelectedShredMinute) && _applicationSettings.SelectedShredMinute.All(Char.IsDigit))
            {
                Int32.TryParse(_applicationSettings.SelectedShredMinute, out _selectedShredMinute);
            }
            _selectedShredAMPM = _applicationSettings.SelectedShredAMPM;
            _autoShredDaysInterval = _applicationSettings.AutoShredDaysInterval;
            _shredWhenIdle = _applicationSettings.AutoShredWhenIdle;
            _autoShredMissedTaskAction = _applicationSettings.AutoShredMissedTaskAction == (int)ScheduledTaskMissedAction.SkipWaitForNextScheduledTime ? (int)ScheduledTaskMissedAction.SkipWaitForNextScheduledTime : (int)ScheduledTaskMissedAction.RunAtNextLogon;

            _isSmartScanCleanEnabled = _applicationSettings.IsSmartScanCleanEnabled;
            _smartScanCleanSize = _applicationSettings.SmartScanCleanSize;
            _smartScanCleanUnit = _applicationSettings.SmartScanCleanUnit;

            // The logger's current flag is the source here, not a value from settings.
            _enableLogReports = _logger.IsLogReportsEnabled;
            _enableSilentBugReporting = _applicationSettings.IsSilentBugReportingEnabled;
            _enableRightClickShredder = _applicationSettings.IsRightClickShredderEnabled;

            _isAutoRunOnStartup = _applicationSettings.IsAutoRunOnStartup;
            _enableAutoUpdate = _applicationSettings.IsAutoUpdateEnabled;
            _enableScanNotifications = _applicationSettings.EnableScanNotifications;

            _disableScanNotifications = _applicationSettings.DisableScanNotifications;
            // Stored as the inverse, DisableUpdateNotifications, so it is flipped on the way in.
            _enableUpdateNotifications = !_applicationSettings.DisableUpdateNotifications;
            _isCloseAfterRepair = _applicationSettings.IsCloseAfterRepair;
            _isAutoRepairAfterScan = _applicationSettings.IsAutoRepairAfterScan;
            // Always starts as false, whatever was saved before.
            _newServicePopupEnabled = false;
            _selectedMonitoringAction = _applicationSettings.MonitoringAction;
            _uid = _applicationSettings.UID;

            _selectedScanAMPM = _applicationSettings.AutoScanTimeAMPM;

            _selectedScanHour = 1;
            if (!String.IsNullOrEmpty(_applicationSettings.AutoScanTimeHour) && _applicationSettings.AutoScanTimeHour.All(Char.IsDigit))
            {
                Int32.TryParse(_applicationSettings.AutoScanTimeHour, out _selectedScanHour);
            }

            _selectedScanMinute = 0;
            if (!String.IsNullOrEmpty(_applicationSettings.AutoScanTimeMinute) && _applicationSettings.AutoScanTimeMinute.All(Char.IsDigit))
            {
                Int32.TryParse(_applicationSettings.AutoScanTimeMinute, out _selectedScanMinute);
            }

            _selectedTuneupHour = 1;
            // The tune-up hour is parsed only from digit-only text, like the scan hour. The minute
            // text goes straight to TryParse, which stores either the parsed number or 0.
            if (!String.IsNullOrEmpty(_applicationSettings.ScheduledTuneupHour) && _applicationSettings.ScheduledTuneupHour.All(Char.IsDigit))
            {
                Int32.TryParse(_applicationSettings.ScheduledTuneupHour, out _selectedTuneupHour);
            }

            _selectedTuneupMinute = 0;
            Int32.TryParse(_applicationSettings.ScheduledTuneupMinute, out _selectedTuneupMinute);
            _selectedTuneupAMPM = _applicationSettings.ScheduledTuneupAMPM;


            _subscriptionExpiredNotification = _applicationSettings.IsSubscriptionExpiredNotificationEnabled;

            _fileDeleteOption = _applicationSettings.FileDeleteOption;


            _isCloseAfterRepair = _applicationSettings.IsCloseAfterRepair;

            // Copies are taken, so edits in the view do not touch the settings lists until
            // SaveSettings writes them back.
            IgnoredRegistryKeys = new ObservableCollection<string>(_applicationSettings.IgnoredRegistryKeys);
            IgnoredRegistryValues = new ObservableCollection<string>(_applicationSettings.IgnoredRegistryValues);

            // Registry key entries come first and carry no Detail. The loop further down fills in
            // "Always skip".
            var ignoredItems = _applicationSettings.IgnoredKeys.Select(s => new IgnoredItemViewModel {Type = "Registry Key", Path = s}).ToList();
            // Only stored paths that still exist on disk are shown. The next rewrite of the file
            // list, which copies from IgnoredItems, drops the rest.
            foreach (var ignoredFilePath in RegistryUtils.GetIgnoredFilesSettings(false))
            {
                try
                {
                    // A path is listed as File or as Folder depending on what exists now. Errors
                    // from the file system checks are swallowed, and that path is skipped.
                    if (File.Exists(ignoredFilePath)) ignoredItems.Add(new IgnoredItemViewModel {Type = "File", Path = ignoredFilePath});
                    if (Directory.Exists(ignoredFilePath)) ignoredItems.Add(new IgnoredItemViewModel {Type = "Folder", Path = ignoredFilePath});
                }
                catch (Exception) { }
            }
			// Cookie Exclusion List
			foreach (var excludedCookie in _cookieExclusionListService.ExcludedCookies)
			{
				// Cookie items take the site text exactly as the exclusion service holds it.
				ignoredItems.Add(new IgnoredItemViewModel {Type = "Cookie", Path = excludedCookie});
            }
			
            // Programs on the Ignore List
			foreach (var p in Services.Reporsitories.IgnoredPrograms.Load())
				ignoredItems.Add(new IgnoredItemViewModel { Type = "Program", Path = p.Name, Id = p.Id, Detail = p.Description });
			// Every entry without a Detail gets one: "Always keep" for cookies and "Always skip"
			// for the rest. Programs keep their stored description.
			foreach (var i in ignoredItems.Where(i => String.IsNullOrEmpty(i.Detail))) //defaults for entries without a detail
				i.Detail = i.Type == "Cookie" ? "Always keep" : "Always skip";
            // Assigned through the property, so the view is told that the list is new.
            IgnoredItems = new ObservableCollection<IgnoredItemViewModel>(ignoredItems);
            _enableUninstallProgramNotification = _applicationSettings.IsUninsatllAppPopupEnabled;
            _enableUninstallCleanProgramNotification = _applicationSettings.IsUninsatllAppCleanedPopupEnabled;
            _enableTuneupNotification = _applicationSettings.IsTuneupNotificationEnabled;
            _enableRightClickUninstall = _applicationSettings.IsRightClickUninstallEnabled;

            // The service is started on the thread pool and any failure is swallowed. Stopping it
            // runs inline.
            if (_enableUninstallProgramNotification || _newServicePopupEnabled)
            {
                Task.Run(() =>
                {
                    try
                    {
                        _uninstallerService.StartUninstallerService();
                    }
                    catch (Exception)
                    {
                    }
                });
            }
            else
            {
                _uninstallerService.StopUninstallerService();
            }

            _enableSmartScanNotification = _applicationSettings.IsSmartScanPopupEnabled;

			// The fields were set directly, so this reset leaves the model clean after loading.
			_isDirty = false;
        }

        /// <summary>
        /// Writes the paid preferences and the two registry lists into settings, then applies their
        /// side effects: auto-update reminder, boot-start task, uninstaller service and uninstall
        /// context menu. It returns the settings save, whose continuation clears the dirty flag
        /// once more if the save did not fault.
        /// </summary>
        private Task SaveSettings()
        {
            // Cleared before the writes so that edits made while saving are not lost in the flag.
            // The continuation below clears it again after a successful save.
            _isDirty = false;
            _applicationSettings.EnableScanNotifications = _enableScanNotifications;
            _applicationSettings.IsAutoRunOnStartup = _isAutoRunOnStartup;
            _applicationSettings.DisableScanNotifications = _disableScanNotifications;
            _applicationSettings.DisableUpdateNotifications = !_enableUpdateNotifications;
            _applicationSettings.IsCloseAfterRepair = _isCloseAfterRepair;
            _applicationSettings.IsAutoRepairAfterScan = _isAutoRepairAfterScan;
            _applicationSettings.NewServicePopupEnabled = _newServicePopupEnabled;

            _applicationSettings.IgnoredRegistryKeys = IgnoredRegistryKeys.ToList();
            _applicationSettings.IgnoredRegistryValues = IgnoredRegistryValues.ToList();
            // IgnoredKeys is only written when that collection exists, so a null one leaves the
            // stored list as it is.
            if (IgnoredKeys != null)
            {
                _applicationSettings.IgnoredKeys = IgnoredKeys.ToList();
            }

            _applicationSettings.IsSilentBugReportingEnabled = _enableSilentBugReporting;
            _applicationSettings.IsSubscriptionExpiredNotificationEnabled = _subscriptionExpiredNotification;

            _applicationSettings.IsUninsatllAppPopupEnabled = _enableUninstallProgramNotification;
            _applicationSettings.IsUninsatllAppCleanedPopupEnabled = _enableUninstallCleanProgramNotification;
            _applicationSettings.IsSmartScanPopupEnabled = _enableSmartScanNotification;
            _applicationSettings.IsRightClickUninstallEnabled = _enableRightClickUninstall;
            
            // Failures in the steps below are logged at trace level, and the settings save still
            // runs afterwards.
            try
            {
                _logger.IsLogReportsEnabled = EnableLogReports;


                // Registered users get the auto-update reminder controlled directly by
                // EnableAutoUpdate.
                if (!EnableAutoUpdate)
                    _reminderService.DisableAutoUpdate();
                else
                    _reminderService.EnableAutoUpdate(false);

                // The scheduler is built with the path of the running executable, which the
                // start-at-boot task then launches.
                SchedulerUtils scheduler = new SchedulerUtils(System.Reflection.Assembly.GetEntryAssembly().Location);
                if (_isAutoRunOnStartup)
                {
                    scheduler.ScheduleBootStart();
                }
                else
                {
                    scheduler.DeleteScheduledFennoLinStart();
                }


                if (_enableUninstallProgramNotification || _newServicePopupEnabled)
                {
                    _uninstallerService.StartUninstallerService();
                }
                else
                {
                    _uninstallerService.StopUninstallerService();
                }

                if (EnableRightClickUninstall)
                {
                    RegistryUtils.CreateUninstallContextMenu();
                }
                else
                {
                    RegistryUtils.RemoveUninstallContextMenu(false);
                }

            }
            catch (Exception ex)
            {
                _logger.Trace("[SaveSettings] Exception=" + ex.Message);
            }
            // The continuation runs whether the save succeeded or faulted. It clears the dirty
            // flag only when the save did not fault.
            return _applicationSettings.Save().ContinueWith(
                t => 
                {
                    if(!t.IsFaulted && t.IsCompleted)
                    {
                        _isDirty = false;
                    }
                });
        }

        /// <summary>
        /// Writes the settings every version may change, then applies their effects: weekly scan
        /// reminder, auto-update reminder when unregistered, boot-start task, shredder and
        /// uninstall context menus, uninstaller service and tune-up reminder. Exceptions in those
        /// steps are logged, and the free settings save always runs.
        /// </summary>
        public Task SaveFreeVersionSettings(bool isFirstRun)
        {
            _isDirty = false;
            _applicationSettings.EnableScanNotifications = _enableScanNotifications;
            _applicationSettings.IsAutoRunOnStartup = _isAutoRunOnStartup;
            _applicationSettings.DisableScanNotifications = _disableScanNotifications;
            _applicationSettings.DisableUpdateNotifications = !_enableUpdateNotifications;
            _applicationSettings.IsAutoUpdateEnabled = EnableAutoUpdate;

            _applicationSettings.IsSilentBugReportingEnabled = _enableSilentBugReporting;

            _applicationSettings.IsRightClickShredderEnabled = _enableRightClickShredder;

            _applicationSettings.IsUninsatllAppPopupEnabled = _enableUninstallProgramNotification;
            _applicationSettings.IsSmartScanPopupEnabled = _enableSmartScanNotification;
            _applicationSettings.IsTuneupNotificationEnabled = _enableTuneupNotification;
            _applicationSettings.IsUninsatllAppCleanedPopupEnabled = _enableUninstallCleanProgramNotification;

            _applicationSettings.FileDeleteOption = _fileDeleteOption;
            _applicationSettings.IsRightClickUninstallEnabled = _enableRightClickUninstall;

            _applicationSettings.NewServicePopupEnabled = _newServicePopupEnabled;

           _applicationSettings.UID = _uid;

            try
            {
                _logger.IsLogReportsEnabled = EnableLogReports;

                // The weekly scan reminder is on unless scan notifications are disabled.
                if (DisableScanNotifications)
                    _reminderService.SetFreeWeeklyScanReminder(false);
                else
                    _reminderService.SetFreeWeeklyScanReminder(true);

                SubscriptionUtils sub = new SubscriptionUtils();

                // For unregistered users, the auto-update reminder stays on while either
                // auto-update or update notifications is on. It is turned off only when both are
                // off.
                if (sub.getRegistrationStatus(String.Empty, false) != RegistrationResponseTypes.RegisteredPaid)
                {
                    if(!EnableAutoUpdate && !EnableUpdateNotifications)
                        _reminderService.DisableAutoUpdate();
                    else
                        _reminderService.EnableAutoUpdate(isFirstRun);
                }
                
                SchedulerUtils scheduler = new SchedulerUtils(System.Reflection.Assembly.GetEntryAssembly().Location);
                if (_isAutoRunOnStartup)
                {
                    scheduler.ScheduleBootStart();
                }
                else
                {
                    scheduler.DeleteScheduledFennoLinStart();
                }

                if (_enableRightClickShredder)
                {
                    RegistryUtils.CreateShredderContextMenu();
                }
                else
                {
                    RegistryUtils.RemoveShredderContextMenu(false);
                }

                if (_enableUninstallProgramNotification || _newServicePopupEnabled)
                {
                    _uninstallerService.StartUninstallerService();
                }
                else
                {
                    _uninstallerService.StopUninstallerService();
                }

                // The tune-up reminder is left alone during the first run and set only on later
                // saves.
                if (!_reminderService.IsFirstRun())
                {
                    if (_enableTuneupNotification)
                    {
                        // The reminder is turned on with the argument 0.
                        _reminderService.EnableTunupAnalyzeReminder(0);
                    }
                    else
                    {
                        _reminderService.DisableTunupAnalyzeReminder();
                    }
                }

                if (EnableRightClickUninstall)
                {
                    RegistryUtils.CreateUninstallContextMenu();
                }
                else
                {
                    RegistryUtils.RemoveUninstallContextMenu(false);
                }

                if (_enableUninstallProgramNotification || _newServicePopupEnabled)
                {
                    _uninstallerService.StartUninstallerService();
                }
                else
                {
                    _uninstallerService.StopUninstallerService();
                }
            }
            catch (Exception ex1)
            {
                _logger.Error("[SaveFreeVersionSettings] " + ex1.Message);
            }

            // Returns the store's free settings save for the caller to await.
            return _applicationSettings.SaveFreeVersionSettings();
        }

        /// <summary>
        /// Writes the scan, tune-up, auto-update, shred, monitoring and smart scan clean settings.
        /// After each group it updates the matching Windows scheduled task or reminder, then saves
        /// the scheduler settings. The task scheduler changes happen before the store write.
        /// Exceptions while writing are logged and end the returned task, without the store write.
        /// </summary>
        public Task SaveSchedulerSettings(bool? param)
        {
            // Only an explicit save clears the dirty flag. The background saves pass true and
            // leave it set.
            if (param == null)
            {
                _isDirty = false;

            }
            try
            {
                _applicationSettings.IsScanSchedulingEnabled = _isScanSchedulingEnabled;
                _applicationSettings.AutoScanAction = _autoScanAction;
                _applicationSettings.AutoScanStartDate = _autoScanStartDate;
                _applicationSettings.AutoScanDaysInterval = _autoScanDaysInterval;
                _applicationSettings.AutoScanTimeHour = _selectedScanHour.ToString();
                _applicationSettings.AutoScanTimeMinute = _selectedScanMinute.ToString();
                _applicationSettings.AutoScanTimeAMPM = _selectedScanAMPM;
                _applicationSettings.AutoScanWhenIdle = _autoScanWhenIdle;
                _applicationSettings.AutoScanMissedTaskAction = _autoScanMissedTaskAction;
                // The scan task is created or deleted from the values just written, using the
                // chosen time rather than the current one.
                UpadateAutoScanScheduling(false);

                _applicationSettings.IsTuneupSchedulingEnabled = _isTuneupSchedulingEnabled;
                _applicationSettings.AutoTuneupAction = _autoTuneupAction;
                _applicationSettings.AutoTuneupStartDate = _autoTuneupStartDate;
                _applicationSettings.AutoTuneupDaysInterval = _autoTuneupDaysInterval;
                _applicationSettings.AutoTuneupWhenIdle = _autoTuneupWhenIdle;
                _applicationSettings.ScheduledTuneupHour = _selectedTuneupHour.ToString();
                _applicationSettings.ScheduledTuneupMinute = _selectedTuneupMinute.ToString();
                _applicationSettings.ScheduledTuneupAMPM = _selectedTuneupAMPM;
                _applicationSettings.AutoTuneupMissedTaskAction = _autoTuneupMissedTaskAction;
                UpadateAutoTuneupScheduling(false);

                _applicationSettings.IsAutoUpdateEnabled = EnableAutoUpdate;
                UpadateAutoUpdateScheduling();

                _applicationSettings.IsShredSchedulingEnabled = _isShredSchedulingEnabled;
                // When SelectedDrive has never been read, the stored drive name is left unchanged.
                if (_selectedDrive != null)
                {
                    _applicationSettings.SelectedDrive = _selectedDrive.DisplayName;
                }
                _applicationSettings.DriveShredOption = (int)_driveShredOption;
                _applicationSettings.ShredOperationType = (int)_shredOperationType;
                _applicationSettings.AutoShredStartDate = _autoShredStartDate;
                _applicationSettings.SelectedShredHour = _selectedShredHour.ToString();
                _applicationSettings.SelectedShredMinute = _selectedShredMinute.ToString();
                _applicationSettings.SelectedShredAMPM = _selectedShredAMPM;
                _applicationSettings.AutoShredDaysInterval = _autoShredDaysInterval;

                _applicationSettings.AutoShredWhenIdle = _shredWhenIdle;
                _applicationSettings.AutoShredMissedTaskAction = _autoShredMissedTaskAction;
                UpadateAutoShredScheduling(false);

                _applicationSettings.MonitoringAction = _selectedMonitoringAction;

                _applicationSettings.IsUninsatllAppPopupEnabled = _enableUninstallProgramNotification;
                if (_enableUninstallProgramNotification || _newServicePopupEnabled)
                {
                    _uninstallerService.StartUninstallerService();
                }
                else
                {
                    _uninstallerService.StopUninstallerService();
                }

                _applicationSettings.IsUninsatllAppCleanedPopupEnabled = _enableUninstallCleanProgramNotification;
                _applicationSettings.IsSmartScanCleanEnabled = _isSmartScanCleanEnabled;
                _applicationSettings.SmartScanCleanSize = _smartScanCleanSize;
                _applicationSettings.SmartScanCleanUnit = _smartScanCleanUnit;
            }
            catch (Exception ex2)
            {
                _logger.Error("[SaveSchedulerSettings] " + ex2.Message);
                return Task.FromException(ex2);
            }

            // Returns the store's scheduler save. SaveScheduler awaits it, while
            // ApplyAutomaticSchedule does not.
            return _applicationSettings.SaveSchedulerSettings();
        }


        /// <summary>
        /// Acts only when the value changes. It records "auto" or "custom" in the registry.
        /// Switching to Automatic applies and saves the automatic schedule, while switching to
        /// Custom keeps the current values.
        /// </summary>
        public bool IsAutomaticSchedule
        {
            get { return _isAutomaticSchedule; }
            set
            {
                if (SetProperty(ref _isAutomaticSchedule, value))
                {
                    OnPropertyChanged("IsCustomSchedule");
                    RegistryUtils.SetRegistryKeyValue(SETTING_SCHEDULE_MODE, value ? "auto" : "custom");
                    // The automatic schedule is applied through the setter, so auto-update is
                    // always turned on as well.
                    if (value) ApplyAutomaticSchedule(save: true);
                }
            }
        }

        /// <summary>
        /// The inverse of IsAutomaticSchedule. Setting it goes through that setter, with the same
        /// registry write and schedule change.
        /// </summary>
        public bool IsCustomSchedule
        {
            get { return !_isAutomaticSchedule; }
            set { IsAutomaticSchedule = !value; }
        }

        /// <summary>
        /// Reads the stored mode and lets ScheduleDefaults.Decide resolve it, using whether the
        /// product counts as paid and whether an older schedule exists. It then stores the resolved
        /// mode when it differs. Errors are logged, and the mode keeps whatever was set before the
        /// failure.
        /// </summary>
        private void InitScheduleMode()
        {
            try
            {
                var mode = RegistryUtils.GetFennoLinRegistryKeyValue<string>(SETTING_SCHEDULE_MODE);
                // A mode already recorded as "auto" or "custom" counts as paid without checking
                // the registration. Otherwise a valid registration is required.
                bool paidPro = (mode == "auto" || mode == "custom") || new Services.SubscriptionUtils().getRegistrationStatus(String.Empty, false) == RegistrationResponseTypes.RegisteredPaid;
                // The mere presence of an EnableScheduling registry value counts as an existing
                // schedule, whatever that value is.
                bool hasSchedule = RegistryUtils.GetFennoLinRegistryKeyValue<object>("EnableScheduling") != null;

                var resolved = Services.Settings.ScheduleDefaults.Decide(mode, paidPro, hasSchedule);
                // A null result means no schedule switch applies. The mode is then Custom and
                // nothing is written.
                if (resolved == null) // unpaid - no paid switch at all
                {
                    _isAutomaticSchedule = false;
                    return;
                }
                _isAutomaticSchedule = resolved == "auto";

                // A resolved mode that differs from the stored one is written back. When the
                // result is Automatic, that schedule is applied and saved, with auto-update turned
                // on.
                if (mode != resolved)
                {
                    _logger.Info("[InitScheduleMode] " + (hasSchedule ? "own schedule from an earlier version: Custom (kept)" : "never changed: Automatic (recommended)"));
                    RegistryUtils.SetRegistryKeyValue(SETTING_SCHEDULE_MODE, _isAutomaticSchedule ? "auto" : "custom");
                    if (_isAutomaticSchedule) ApplyAutomaticSchedule(save: true);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("[InitScheduleMode] " + ex.Message);
            }
        }

        /// <summary>
        /// Turning Pro on: set the Schedule switch to Automatic or Custom.
        /// Custom only records the mode; Automatic also applies the automatic
        /// schedule and saves it when the product is activated.
        /// </summary>
        public void UseProScheduleDefault(string mode, bool keepAutoUpdateOff)
        {
            // Any mode text other than "custom" is treated as automatic.
            if (mode == "custom")
            {
                _isAutomaticSchedule = false;
                RegistryUtils.SetRegistryKeyValue(SETTING_SCHEDULE_MODE, "custom");
                OnPropertyChanged("IsAutomaticSchedule");
                OnPropertyChanged("IsCustomSchedule");
                return;
            }
            _isAutomaticSchedule = true; // setter is bypassed: it would always turn auto-update on
            RegistryUtils.SetRegistryKeyValue(SETTING_SCHEDULE_MODE, "auto");
            OnPropertyChanged("IsAutomaticSchedule");
            OnPropertyChanged("IsCustomSchedule");
            // keepAutoUpdateOff is inverted here, so an auto-update the user had switched off
            // stays off.
            ApplyAutomaticSchedule(save: true, autoUpdate: !keepAutoUpdateOff);
        }

        /// <summary>
        /// Automatic schedule: scan every 7 days at 12:00 PM with automatic
        /// removal, when idle, and a missed scan runs at the next logon.
        /// Saved to the scheduler when asked and the product is activated.
        /// </summary>
        /// <param name="autoUpdate">set Auto-Update too. false when a purchase
        /// or renewal finds it already OFF - that choice is never flipped.</param>
        private void ApplyAutomaticSchedule(bool save, bool autoUpdate = true)
        {
            // Writes the fields directly so each assignment does not start its own background
            // save. Only EnableAutoUpdate goes through its setter, which marks the model dirty if
            // the value changes.
            _isScanSchedulingEnabled = true;
            _autoScanAction = (int)ScheduledAction.RemoveAll;
            _autoScanDaysInterval = 7;
            _autoScanStartDate = DateTime.Today;
            _selectedScanHour = 12;
            _selectedScanMinute = 0;
            _selectedScanAMPM = "PM";
            _autoScanWhenIdle = true;
            _autoScanMissedTaskAction = (int)ScheduledTaskMissedAction.RunAtNextLogon;
            EnableAutoUpdate = autoUpdate;

            // The bound scan controls are refreshed by hand, because the fields above bypassed
            // their setters.
            OnPropertyChanged("IsScanSchedulingEnabled");
            OnPropertyChanged("AutoScanDaysInterval");
            OnPropertyChanged("AutoScanAction");
            OnPropertyChanged("AutoScanMissedTaskAction");
            OnPropertyChanged("AutoScanWhenIdle");
            OnPropertyChanged("SelectedScanHour");
            OnPropertyChanged("SelectedScanMinute");
            OnPropertyChanged("SelectedScanAMPM");

            // Saves only while activated. The returned task is not awaited, so the caller goes on
            // before the save ends.
            if (save && IsActivatedNow()) SaveSchedulerSettings(true);
        }

        /// <summary>
        /// Any exception from the registration check counts as not activated.
        /// </summary>
        private static bool IsActivatedNow()
        {
            try { return new Services.SubscriptionUtils().getRegistrationStatus(String.Empty, false) == RegistrationResponseTypes.RegisteredPaid; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Creates or deletes the scheduled scan task. The time comes either from the chosen scan
        /// settings or, when useCurrentTime is true, from the current time plus 15 minutes. The
        /// last argument to CreateScheduledScan is true unless the missed-task action is
        /// SkipWaitForNextScheduledTime.
        /// </summary>
        public void UpadateAutoScanScheduling(bool useCurrentTime)
        {
            string autoScanHour = "";
            string autoScanMinute = "";
            string autoScanampm = "";

            if (useCurrentTime)
            {
                //create auto scan task
                //calculate the next cycle
                var dt = DateTime.Now.AddMinutes(15);

                // Example: at 14:50 the target is 15:05, which gives "PM", hour "3" and minute
                // "5". The minute text is not padded.
                autoScanampm = dt.Hour >= 12 ? "PM" : "AM";
                autoScanHour = (dt.Hour % 12 == 0 ? 12 : dt.Hour % 12).ToString();
                autoScanMinute = dt.Minute.ToString();
            }
            else
            {
                autoScanHour = _selectedScanHour.ToString();
                autoScanMinute = _selectedScanMinute.ToString();
                autoScanampm = _selectedScanAMPM;
            }

            SchedulerUtils schedulerObj = new SchedulerUtils(System.Reflection.Assembly.GetEntryAssembly().Location);


            // While scan scheduling is off, any existing scan task is deleted instead.
            if (_isScanSchedulingEnabled)
            {
                schedulerObj.CreateScheduledScan(_autoScanAction,
                                                _autoScanDaysInterval,
                                                _autoScanStartDate,
                                                autoScanHour,
                                                autoScanMinute,
                                                autoScanampm,
                                                _autoScanWhenIdle,
                                                _autoScanMissedTaskAction != (int) ScheduledTaskMissedAction.SkipWaitForNextScheduledTime
                    );
            }
            else
            {
                schedulerObj.DeleteScheduledScan();
            }
        }

        /// <summary>
        /// Works the same way as UpadateAutoScanScheduling, using the tune-up fields and the
        /// tune-up task.
        /// </summary>
        public void UpadateAutoTuneupScheduling(bool useCurrentTime)
        {
            string autoTuneupHour = "";
            string autoTuneupMinute = "";
            string autoTuneupAmPm = "";

            if (useCurrentTime)
            {
                //create auto tuneup task
                //calculate the next cycle
                var dt = DateTime.Now.AddMinutes(15);

                // Splits into 12-hour parts the same way as the scan version. For example, 16:20
                // gives "PM" and "4".
                autoTuneupAmPm = dt.Hour >= 12 ? "PM" : "AM";
                autoTuneupHour = (dt.Hour % 12 == 0 ? 12 : dt.Hour % 12).ToString();
                autoTuneupMinute = dt.Minute.ToString();
            }
            else
            {
                autoTuneupHour = _selectedTuneupHour.ToString();
                autoTuneupMinute = _selectedTuneupMinute.ToString();
                autoTuneupAmPm = _selectedTuneupAMPM;
            }

            SchedulerUtils schedulerObj = new SchedulerUtils(System.Reflection.Assembly.GetEntryAssembly().Location);


            if (_isTuneupSchedulingEnabled)
            {
                schedulerObj.CreateScheduledTuneup(_autoTuneupAction,
                                                _autoTuneupDaysInterval,
                                                _autoTuneupStartDate,
                                                autoTuneupHour,
                                                autoTuneupMinute, 
                                                autoTuneupAmPm, 
                                                _autoTuneupWhenIdle,
                                                _autoTuneupMissedTaskAction != (int)ScheduledTaskMissedAction.SkipWaitForNextScheduledTime
                    );
            }
            else
            {
                schedulerObj.DeleteAutoTuneupTask();
            }
        }

        /// <summary>
        /// Works the same way as the scan version, using the shred fields. The shred task takes no
        /// action argument.
        /// </summary>
        public void UpadateAutoShredScheduling(bool useCurrentTime)
        {
            string autoShredHour = "";
            string autoShredMinute = "";
            string autoShredAmPm = "";

            if (useCurrentTime)
            {
                //create auto shred task
                //calculate the next cycle
                var dt = DateTime.Now.AddMinutes(15);

                autoShredAmPm = dt.Hour >= 12 ? "PM" : "AM";
                autoShredHour = (dt.Hour % 12 == 0 ? 12 : dt.Hour % 12).ToString();
                autoShredMinute = dt.Minute.ToString();
            }
            else
            {
                autoShredHour = _selectedShredHour.ToString();
                autoShredMinute = _selectedShredMinute.ToString();
                autoShredAmPm = _selectedShredAMPM;
            }

            SchedulerUtils schedulerObj = new SchedulerUtils(System.Reflection.Assembly.GetEntryAssembly().Location);

            if (_isShredSchedulingEnabled)
            {
                schedulerObj.CreateScheduledShred(_autoShredDaysInterval,
                                                  _autoShredStartDate,
                                                  autoShredHour,
                                                  autoShredMinute,
                                                  autoShredAmPm,
                                                  _shredWhenIdle,
                                                  _autoShredMissedTaskAction != (int)ScheduledTaskMissedAction.SkipWaitForNextScheduledTime
                    );
            }
            else
            {
                schedulerObj.DeleteAutoShredTask();
            }
        }

        /// <summary>
        /// When auto-update is on, the reminder is turned off and then on again, so it is recreated
        /// from the current settings. When it is off, the reminder is only turned off.
        /// </summary>
        public void UpadateAutoUpdateScheduling()
        {
            SchedulerUtils schedulerObj = new SchedulerUtils(System.Reflection.Assembly.GetEntryAssembly().Location);
            if (EnableAutoUpdate)
            {
                _reminderService.DisableAutoUpdate();
                _reminderService.EnableAutoUpdate(isFirstRun:false);
            }
            else
            {
                _reminderService.DisableAutoUpdate();
            }
        }

        /// <summary>
        /// Replaces the scan results with a fresh, empty object, and bindings are told of the
        /// change.
        /// </summary>
        public void UpdateScanResults()
        {
            ScanResults = new ScanResultsViewModel();
        }

        public ICommand ToggleSelectedTabCommand
        {
            get
            {
                return _toggleSelectedTabCommand ?? (_toggleSelectedTabCommand = new DelegateCommand<string>(ExecuteToggleSelectedTabCommand));
            }
        }

        /// <summary>
        /// Clears every tab flag, then sets the one named by the parameter. An unknown name leaves
        /// all of them false.
        /// </summary>
        void ExecuteToggleSelectedTabCommand(string prop)
        {
            //untoggle all (tab and button selections)
            UpdateSelected = false;
            SchedulerSelected = false;
            SettingsSelected = false;
            RegistryBackupSelected = false;
            IgnoredObjectsSelected = false;
            HistorySelected = false;
            AboutSelected = false;
            HelpSelected = false;
            SubscriptionsSelected = false;
            UpgradeSelected = false;

            switch (prop)
            {
                case "objects": IgnoredObjectsSelected = true; break;
                case "update": UpdateSelected = true; break;
                case "scheduler": SchedulerSelected = true; break;
                case "settings": SettingsSelected = true; break;
                case "registry": RegistryBackupSelected = true; break;
                case "history": HistorySelected = true; break;
                case "about": AboutSelected = true; break;
                case "help": HelpSelected = true; break;
                case "subscription": SubscriptionsSelected = true; break;
                case "upgrade": UpgradeSelected = true; break;
            }
        }

        public ICommand UpgradeCommand
        {
            get
            {
                return _upgradeCommand ?? (_upgradeCommand = new DelegateCommand(ExecuteUpgradeCommand));
            }
        }
        /// <summary>
        /// Asks the shell to select its update tab. The settings tabs here are left as they are.
        /// </summary>
        private void ExecuteUpgradeCommand()
        {
            IContainer container = ServiceLocator.Current.GetInstance<IContainer>();
            IShellViewModel shell = container.Resolve<IShellViewModel>();

            shell.IsUpdateTabSelected = true;
        }

        public ICommand ToggleScheduler
        {
            get
            {
                return _toggleScheduler ?? (_toggleScheduler = new DelegateCommand<string>(ExecuteToggleScheduler));
            }
        }
        /// <summary>
        /// Flips the schedule switch named by the parameter and refreshes all six summary strings.
        /// It then starts a background SaveScheduler(true), in addition to the one the IsDirty
        /// setter starts when a dirty-marking setter changed a value.
        /// </summary>
        private void ExecuteToggleScheduler(string prop)
        {
            switch (prop)
            {
                case "scheduler": IsScanSchedulingEnabled = !IsScanSchedulingEnabled; break;
                case "update":
                    // Turning auto-update off needs confirmation. Only the Cancel result, whose
                    // button reads "Disable Updates", switches it off. Turning it on needs no
                    // prompt.
                    if (_enableAutoUpdate)
                    {
                        if (FennolinMessageBox.ShowDialog("Real Time Updates", "Real time updates downloads the latest DraleRel features, bug fixes and daily spyware updates automatically", "Do you want to keep real time updates enabled?", FennoLinMessageBoxType.OKCancel, "Yes", false, false, "", null, 600, 265, TextAlignment.Center, "Disable Updates", "(Recommended)")
                            == FennoLinMessageBoxResult.Cancel)
                            EnableAutoUpdate = !_enableAutoUpdate;
                    }
                    else
                    {
                        EnableAutoUpdate = !_enableAutoUpdate;
                    }
                    break;
                case "tuneup": IsTuneupSchedulingEnabled = !IsTuneupSchedulingEnabled; break;
                case "monitor": EnableUninstallProgramNotification = !EnableUninstallProgramNotification; break;
                // The shred switch is keyed "sherd", and the view must send exactly that text.
                case "sherd": IsShredSchedulingEnabled = !IsShredSchedulingEnabled; break;
            }
            OnPropertyChanged("SchedulerScanString");
            OnPropertyChanged("SchedulerUpdateString");
            OnPropertyChanged("SchedulerTuneupString");
            OnPropertyChanged("SchedulerShredString");
            OnPropertyChanged("SchedulerUninstallString");
            OnPropertyChanged("SchedulerServicesString");

            (SaveScheduler(true)).Forget("Settings.SaveScheduler");
        }
        #endregion


        /// <summary>
        /// Listens to the update settings view model. Whenever its IsDirty is raised, the scheduler
        /// settings here are saved in the background too.
        /// </summary>
        void UpdateSettingsViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsDirty")
            {
                (SaveScheduler(true)).Forget("Settings.SaveScheduler");
            }
        }
    }
}
