/*
 * Backs the application's settings screen. It loads persisted options from IApplicationSettings
 * into private fields and exposes them as bindable properties. It writes them back through three
 * save paths: general paid settings, free-version settings and scheduler settings, which also
 * reconfigure reminders, scheduled tasks, context menus and the uninstaller monitor. Changing
 * almost any bound property sets IsDirty, whose setter starts a silent background scheduler save,
 * so schedule edits reach the task scheduler without pressing Save. Ignored files, folders,
 * registry keys and cookies share one IgnoredItems list that the add and delete commands persist
 * at once, while the separate registry key and value lists wait for Save. The constructor must
 * build Drives before LoadSettings runs, and LoadSettings writes backing fields rather than
 * properties so loading neither marks the view model dirty nor triggers a save.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Forms;
using System.Windows.Input;
using Autofac;
using Microsoft.Practices.ServiceLocation;
using Prism.Commands;
using Prism.Interactivity.InteractionRequest;
using Prism.Mvvm;
using Services;
using Services.Definitions;
using Services.Interfaces;
using Services.Interfaces.HardwareMonitor;
using Services.Interfaces.Uninstaller;
using Services.Models;
using Services.Models.Antispyware;
using Services.Reporsitories;
using Services.Reporsitories.Interfaces;
using Services.Settings;
using Services.Utils;
using Services.Web;
using System.Diagnostics;
using System.Linq;
using System.IO;
using FennoLin.Interactions;
using FennoLin.Interfaces;
using FennoLin.Interfaces.ViewModels;
using FennoLin.Utils;
using FennoLin.ViewModels.AppUpdate;
using FennoLin.ViewModels.DriveShredder;
using FennoLin.Views;
using IContainer = Autofac.IContainer;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;

namespace FennoLin.ViewModels
{
    /// <summary>
    /// View model behind the settings, scheduler, ignored objects, history and update tabs; it also
    /// exposes registration commands, scan statistics and the nested about, help, update and
    /// subscription view models for binding.
    /// </summary>
    internal class SettingsViewModel : BindableBase, IBaseViewModel, ISettingsViewModel
    {
        /// <summary>
        /// Bound to the register action; ObservesProperty on ActivationCode re-evaluates its
        /// CanExecute, which returns true in every state.
        /// </summary>
        public DelegateCommand RegisterProductCommand { get; private set; }
        public DelegateCommand BuyProductCommand { get; private set; }
        /// <summary>
        /// Prism interaction request that a view can bind to for an activation notification.
        /// </summary>
        public InteractionRequest<INotification> ShowActivationRequest { get; private set; }

        private IApplicationSettings _applicationSettings;
        private IStatisticsEngine _statisticsEngine;
        private ILog _logger;
        /// <summary>
        /// Source of the activation code that ExecuteRegisterProduct reads.
        /// </summary>
        private SendActivationNotification notification;
        /// <summary>
        /// Used for the informational alerts shown by AddIgnoredKeys.
        /// </summary>
        private readonly IInteractionService _userInteractionService;
        private readonly IUninstallerService _uninstallerService;
        private readonly IReminderService _reminderService;
        /// <summary>
        /// Supplies the file picker for ignored files and the save path for the clean history
        /// export.
        /// </summary>
        private readonly IInteractionService _interactionService;
        /// <summary>
        /// Supplies the clean history records that ExecuteExportCleanHistoryCommand writes to a
        /// report.
        /// </summary>
        private readonly ICleanHistroyRepository _cleanHistroyRepository;
        /// <summary>
        /// Holds excluded cookie domains; LoadSettings copies them into IgnoredItems, and the
        /// cookie add and delete commands change both this service and IgnoredItems.
        /// </summary>
        private readonly ICookieExclusionListService _cookieExclusionListService;

        /// <summary>
        /// All collaborators arrive by constructor injection except the logger, which is resolved
        /// from the Autofac container through the service locator, so the locator must be set up
        /// before this view model is created. hardwareMonitorService is used only here, to flag SSD
        /// drives, and is not kept.
        /// </summary>
        public SettingsViewModel(
            IApplicationSettings applicationSettings,
            IStatisticsEngine statisticsEngine,
            IReminderService reminderService,
            IInteractionService userInteractionService,
            IAboutViewModel aboutViewModel, 
            IContactViewModel contactVM,	 
            AppUpdateMainViewModel appUpdateMainViewModel,
            IUninstallerService uninstallerService, IHardwareMonitorService hardwareMonitorService, IInteractionService interactionService, ICleanHistroyRepository cleanHistroyRepository, ISubscriptionViewModel subscriptionViewModel, ICookieExclusionListService cookieExclusionListService)
        {
            _applicationSettings = applicationSettings;
            _statisticsEngine = statisticsEngine;
            _reminderService = reminderService;
            _userInteractionService = userInteractionService;
            _uninstallerService = uninstallerService;
            _interactionService = interactionService;
            _cleanHistroyRepository = cleanHistroyRepository;
            _cookieExclusionListService = cookieExclusionListService;

            // Resolving ILog at this point makes _logger available to LoadSettings, which reads
            // IsLogReportsEnabled from it.
            IContainer container = ServiceLocator.Current.GetInstance<IContainer>();
            _logger = container.Resolve<ILog>();
            



            // Assigning through the property attaches the CollectionChanged handler, so the
            // remove-items command re-evaluates whenever the selection changes.
            SelectedIgnoredItems = new ObservableCollection<IgnoredItemViewModel>();
            // Hour choices follow a 12-hour clock with 12 listed first, so the picker reads 12, 1,
            // 2 ... 11; the AM/PM choice completes the time.
            Hours = new List<int>() { 12, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
            // Minute choices 0 through 59.
            Minutes = Enumerable.Range(0, 60).ToArray();
            AMPM = new List<string> { "AM", "PM" };
            // Maps the stored AutoScanAction number to its description; the keys are the values
            // persisted in settings and passed to SchedulerUtils.CreateScheduledScan.
            _autoScanActions = new Dictionary<int, string>();
            _autoScanActions.Add(1, "Runs automatically and removes all issues found");
            _autoScanActions.Add(3, "Runs automatically and displays results for manual removal");
            _autoScanActions.Add(2, "Displays notification to manually start scan");

            // Same mapping for AutoTuneupAction, whose value is passed to
            // SchedulerUtils.CreateScheduledTuneup.
            _autoTuneupActions = new Dictionary<int, string>();
            _autoTuneupActions.Add(1, "Runs and repairs issues found");
            _autoTuneupActions.Add(2, "Displays results notification after auto tuneup");

            // File deletion choices keyed by ShredType, including NoOverwrite for plain deletion;
            // FileDeleteOption holds the selected key.
            _fileDeleteOptions = new Dictionary<ShredType, string>();
            _fileDeleteOptions.Add(ShredType.NoOverwrite, "Simple Deletion (Fastest)");
            _fileDeleteOptions.Add(ShredType.Overwrite3Times, "3 Overwrites");
            _fileDeleteOptions.Add(ShredType.Overwrite7Times, "7 Overwrites");
            _fileDeleteOptions.Add(ShredType.Overwrite35Times, "35 Overwrites");

            // Drive shredding offers only the overwrite passes; NoOverwrite is left out of this
            // map, unlike the file deletion map above.
            _driveShredOptions = new Dictionary<ShredType, string>();
            _driveShredOptions.Add(ShredType.Overwrite3Times, "3 Overwrites");
            _driveShredOptions.Add(ShredType.Overwrite7Times, "7 Overwrites");
            _driveShredOptions.Add(ShredType.Overwrite35Times, "35 Overwrites");

            // Choices for the uninstall monitor; ShowPopup is a starting value that LoadSettings
            // replaces with the stored MonitoringAction.
            MonitoringActions = new Dictionary<MonitoringAction, string>();
            MonitoringActions.Add(MonitoringAction.AutomaticCleanUp, "Automatically removes leftover entries after uninstall");
            MonitoringActions.Add(MonitoringAction.ShowPopup, "Shows incomplete uninstall notification for manual removal");
            SelectedMonitoringAction = MonitoringAction.ShowPopup;

            // Missed-task codes share one meaning for scan, tuneup and shred: 1 runs after
            // startup, 2 shows a notification, 3 waits for the next scheduled time. The Upadate*
            // methods pass code != 3 as the run-missed flag, so 1 and 2 give true and 3 gives
            // false.
            ScanMissedTaskActions = new Dictionary<int, string>();
            ScanMissedTaskActions.Add(1, "Run scan automatically after PC startup");
            ScanMissedTaskActions.Add(2, "Display notification after PC startup to manually run scan");
            ScanMissedTaskActions.Add(3, "Do nothing and run scan at next time scheduled");

            TuneupMissedTaskActions = new Dictionary<int, string>();
            TuneupMissedTaskActions.Add(1, "Run registry tuneup automatically after PC startup");
            TuneupMissedTaskActions.Add(2, "Display notification after PC startup to manually run registry tuneup");
            TuneupMissedTaskActions.Add(3, "Do nothing and run registry tuneup at next time scheduled");

            ShredMissedTaskActions = new Dictionary<int, string>();
            ShredMissedTaskActions.Add(1, "Run drive shredder automatically after PC startup");
            ShredMissedTaskActions.Add(2, "Display notification after PC startup to manually run drive shredder");
            ShredMissedTaskActions.Add(3, "Do nothing and run drive shredder at next time scheduled");

            // Root of the system folder's path, for example C:\ for a system folder under
            // C:\Windows, used to flag the system drive.
            var systemDriveRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));

            // Drives must exist before LoadSettings runs, because LoadSettings picks
            // _selectedDrive from this list.
            Drives = PCUtils.GetDrivesForShredding().Select(d => new DriveForShredSimpleViewModel(d)).ToList();
            Drives.ForEach(d =>
            {
                // The hardware monitor is queried with the drive name plus a colon.
                d.IsSSD = hardwareMonitorService.IsDriveSSD(d.Drive + ":");
                // A drive counts as the system drive when its first path equals the system root;
                // Paths[0] is read directly, so each drive needs at least one path.
                d.IsSystem = d.Paths[0] == systemDriveRoot;
            });

            // Shred operation choices, empty space only or the full drive, keyed by
            // ShredOperation.
            _shredOperationTypes = new Dictionary<ShredOperation, string>();
            _shredOperationTypes.Add(ShredOperation.ShredEmptySpace, "Shred empty space only");
            _shredOperationTypes.Add(ShredOperation.WipeDrive, "Shred full drive");

            // Units offered for SmartScanCleanUnit.
            SizeUnits = new List<string>{ "MBs", "GBs" };

            // Loads persisted values into backing fields; it depends on Drives, built just above.
            LoadSettings();

            // Each selection collection re-evaluates its remove command on change; the handlers
            // use the command backing fields, which the matching command properties create on
            // first access.
            SelectedIgnoredRegistryKeys = new ObservableCollection<string>();
            SelectedIgnoredRegistryKeys.CollectionChanged += (s, e) => _removeSelectedIgnoredRegistryKeysCommand.RaiseCanExecuteChanged();

            SelectedIgnoredRegistryValues = new ObservableCollection<string>();
            SelectedIgnoredRegistryValues.CollectionChanged += (s, e) => _removeSelectedIgnoredRegistryValuesCommand.RaiseCanExecuteChanged();

            SelectedIgnoredKeys = new ObservableCollection<string>();
            SelectedIgnoredKeys.CollectionChanged += (s, e) => _removeSelectedIgnoredKeysCommand.RaiseCanExecuteChanged();

            // Both product commands re-query CanExecute whenever ActivationCode raises a change.
            RegisterProductCommand = new DelegateCommand(ExecuteRegisterProduct, CanExecuteRegisterProduct)
                .ObservesProperty(() => ActivationCode);
            BuyProductCommand = new DelegateCommand(ExecuteBuyProduct, CanExecuteBuyProduct)
                .ObservesProperty(() => ActivationCode);
            ShowActivationRequest = new InteractionRequest<INotification>();
            // Starts with a fresh results view model; UpdateScanResults replaces it later.
            ScanResults = new ScanResultsViewModel();
            About = aboutViewModel; 
			Help = contactVM;
            Update = appUpdateMainViewModel;
            Subscription = subscriptionViewModel;

            // Registration status is checked with an empty code, and only RegisteredPaid counts as
            // activated; IsActivated also gates CanSaveScheduler.
            SubscriptionUtils su = new SubscriptionUtils();
            IsActivated = (su.getRegistrationStatus("", false) == Services.Definitions.RegistrationResponseTypes.RegisteredPaid);

            // Activated users open on the update tab, others on the upgrade tab.
            if (IsActivated) 
            {
                UpdateSelected = true; 
            }
            else
            {
                UpgradeSelected = true; 
            }

            // Starts the statistics refresh; the command wraps an async lambda, so the constructor
            // goes on without waiting for the refresh to finish.
            RefreshScanStatsCmd.Execute(null);

            // Dirty changes in the nested update settings view model start the same silent
            // scheduler save as local edits.
            Update.UpdateSettingsViewModel.PropertyChanged += UpdateSettingsViewModel_PropertyChanged;

        }


        public IEnumerable<int> Hours { get; private set; }
        public IEnumerable<int> Minutes { get; private set; }
        public IEnumerable<string> AMPM { get; private set; }
        public Dictionary<int, string> ScanMissedTaskActions { get; private set; }
        public Dictionary<int, string> TuneupMissedTaskActions { get; private set; }
        public Dictionary<int, string> ShredMissedTaskActions { get; private set; }

        public string ActivationCode { get; private set; }

        private ScanResultsViewModel _scanResults;
        public ScanResultsViewModel ScanResults
        {
            get { return _scanResults; }
            set { SetProperty(ref _scanResults, value); }
        }

        private bool isActive;
        /// <summary>
        /// Backed by isActive; true only for a paid registration as computed in the constructor.
        /// </summary>
        public bool IsActivated
        {
            get { return isActive; }
            set { SetProperty(ref isActive, value); }
        }

        /// <summary>
        /// Read straight from settings on every access, with no change notification.
        /// </summary>
        public string CID { get { return _applicationSettings.CID; } }

        private string _uid;
        /// <summary>
        /// No change notification; LoadSettings fills the field and SaveFreeVersionSettings writes
        /// it back.
        /// </summary>
        public string UID { get { return _uid; } 
            set { _uid = value; } }

        /// <summary>
        /// Opens the purchase page in a browser with source and detail query tags appended to the
        /// link; msg, naming the same link, is passed to StartDownloadBrowser as well.
        /// </summary>
        private void ExecuteBuyProduct()
        {
            if (!CanExecuteBuyProduct())
                throw new InvalidOperationException();
            string msg = "Please go to " + Constants.BUY_NOW_LINK;
            ProcessUtils.StartDownloadBrowser(Constants.BUY_NOW_LINK + "?src=popup01&dtls=settings", msg, true);
        }

        private bool CanExecuteBuyProduct()
        {
            return true;
        }

        /// <summary>
        /// When the code from notification is a non-empty string, registers it, updates reminders,
        /// shows the returned message, hides the shell's register button if the status is now
        /// RegisteredPaid, and closes the activation window. A null or empty code does nothing.
        /// </summary>
        private void ExecuteRegisterProduct()
        {
            if (!CanExecuteRegisterProduct())
                throw new InvalidOperationException();
            Object activationcode;
            activationcode = notification.ActivationCode;

            if (activationcode != null && activationcode.ToString().Length > 0)
            {
                SubscriptionUtils subscr = new SubscriptionUtils();
                // The cast requires the stored object to be a string.
                string rMsg = subscr.doRegistration((string)activationcode);
                // Reminder state is updated right after registration, whether or not it succeeded.
                _reminderService.UpdateRemindersByProductRegistrationStatus();
                MessageBox.Show(rMsg, "Registration", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                if (subscr.getRegistrationStatus((string)activationcode, false) == RegistrationResponseTypes.RegisteredPaid)
                {
                    IContainer container = ServiceLocator.Current.GetInstance<IContainer>();
                    var mainVM = container.Resolve<IShellViewModel>();
                    mainVM.IsRegisterButtonVisible = false;
                }
                // The activation window is closed after any registration attempt, successful or
                // not.
                CloseWindow("Activation Code Required");
            }
        }

        /// <summary>
        /// Returns the window containing the element with keyboard focus, or null when nothing has
        /// focus or the focused element is not a Control.
        /// </summary>
        public static Window GetCurrentFocusedWindow()
        {
            Window focusedWindow = null;

            // Find focused element
            if (System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.Control focusedControl)
                focusedWindow = Window.GetWindow(focusedControl);
            return focusedWindow;
        }

        /// <summary>
        /// Closes every open window whose title contains title; string.Contains is ordinal and
        /// case-sensitive, and several windows can match.
        /// </summary>
        public static void CloseWindow(String title)
        {
            foreach (Window win in System.Windows.Application.Current.Windows)
            {
                if (win != null)
                {
                    if (win.Title.Contains(title))
                        win.Close();
                }
            }
        }

        private bool CanExecuteRegisterProduct()
        {
            return true;
        }

        /// <summary>
        /// Save runs asynchronously from the command; the button is enabled only while IsDirty is
        /// true, and ObservesProperty re-checks that on each IsDirty change.
        /// </summary>
        public ICommand SaveCommand => _saveCommand ?? (_saveCommand = new DelegateCommand(async () => await Save(), CanSave)
                .ObservesProperty(() => IsDirty));
        private DelegateCommand _saveCommand;

        /// <summary>
        /// A param value marks a silent call, which skips the dirty check, the equal-times warning
        /// and the success box. Paid users get SaveSettings first, and every user then gets
        /// SaveFreeVersionSettings(false). Scheduler values are saved by SaveScheduler, not here.
        /// </summary>
        public async Task Save(bool? param = null)
        {
            if (!CanSave() && !param.HasValue)
                throw new InvalidOperationException();

            // An interactive save stops while scan and tuneup are both enabled at the same time;
            // the dialog only informs, and its result is not used.
            if (AreAutoTuneupAndScanTimesEqual() && !param.HasValue)
            {
                var d = FennolinMessageBox.ShowDialog("Scheduling Time Warning","The Auto Scan and Auto Tuneup are at the same time",
                        "Please change one of the tiems and save again", FennoLinMessageBoxType.OK, "OK", false, false, "", null, 600, 265, 
                        TextAlignment.Center, "Cancel");
                  return;
            }

            _logger.Trace("[Settings] Saving settings...");

            SubscriptionUtils su = new SubscriptionUtils();
            // Only a RegisteredPaid status writes the full settings set; other statuses go
            // straight to the free-version save.
            if (su.getRegistrationStatus("", false) == RegistrationResponseTypes.RegisteredPaid)
            {
                _logger.Trace("[Settings] Saving settings+++");
                await SaveSettings();
            }

            _logger.Trace("[Settings] Saving free settings+++");
            // Runs for paid users too, after the paid save has completed, with isFirstRun false.
            await SaveFreeVersionSettings(false);

            if (!param.HasValue)
                MessageBox.Show("Settings saved successfully!", "Settings", MessageBoxButton.OK, MessageBoxImage.Asterisk);

            _logger.Trace("[Settings] Saving settings---");

            // With log reports enabled, each save writes environment details to the log: the
            // current version, the operating system's name, edition, bitness, service pack and
            // version string, then the machine name, the Windows account name and whether that
            // account is in the Administrators role.
            if (EnableLogReports)
            {
                VersionUtils vu = new VersionUtils(_logger);
                _logger.Info("[SettingsViewModel.Save] DraleRel Version " + vu.getCurrentVersion()?.ToString());
                _logger.Info("[SettingsViewModel.Save] Platform: " + OSInfo.Name + " " + OSInfo.Edition + " " + OSInfo.Bits.ToString() + "bit " + OSInfo.ServicePack + " " + OSInfo.VersionString);
                // The identity and role lookups are wrapped so a failure there is logged as an
                // error instead of failing the save.
                try
                {
                    var pcName = System.Environment.MachineName;
                    var windowsUser = System.Security.Principal.WindowsIdentity.GetCurrent();
                    var isElevated = new System.Security.Principal.WindowsPrincipal(windowsUser).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator) ? "YES" : "NO";
                    _logger.Info("[SettingsViewModel.Save] PC Name: " + pcName);
                    _logger.Info("[SettingsViewModel.Save] Windows User: " + windowsUser.Name);
                    _logger.Info("[SettingsViewModel.Save] Admin privileges: " + isElevated);
                }
                catch (Exception e)
                {
                    _logger.Error("[ShellViewModel.constructor] Init Exception", e);
                }              
            }

        }

        /// <summary>
        /// Used by SaveCommand; a silent Save with a param value does not consult it.
        /// </summary>
        private bool CanSave()
        {
            return IsDirty;
        }

        /// <summary>
        /// Converts both schedules with SchedulerUtils.GetAMPMto24, each from its own hour, minute,
        /// AM/PM and start date, and reports a clash only when the two DateTime values are equal
        /// and both schedules are enabled.
        /// </summary>
        private bool AreAutoTuneupAndScanTimesEqual()
        {
            DateTime scanTime = SchedulerUtils.GetAMPMto24(SelectedScanHour.ToString(), SelectedScanMinute.ToString(), SelectedScanAMPM, AutoScanStartDate);
            DateTime tuneupTime = SchedulerUtils.GetAMPMto24(SelectedTuneupHour.ToString(), SelectedTuneupMinute.ToString(), SelectedTuneupAMPM, AutoTuneupStartDate);
            if (tuneupTime == scanTime && IsTuneupSchedulingEnabled && IsScanSchedulingEnabled)
                return true;
            else return false;
        }

        /// <summary>
        /// Passes its bool? argument through to SaveScheduler; enabled when this view model or the
        /// update settings view model is dirty and the product is activated.
        /// </summary>
        public DelegateCommand<bool?> SaveSchedulerCommand =>
            _saveSaveCommand ?? (_saveSaveCommand = new DelegateCommand<bool?>(async p =>
                {
                    await SaveScheduler(p);
                }, p => CanSaveScheduler(p))
                .ObservesProperty(() => IsDirty));


        private DelegateCommand<bool?> _saveSaveCommand;
        /// <summary>
        /// Allows one scheduler save at a time, so overlapping silent saves started from IsDirty
        /// and the toggles write settings one after another.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _schedulerSaveLock = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Saves and reschedules the scan, tuneup, update and shred tasks for paid registrations
        /// only; other statuses return without doing anything. A null param is an interactive save
        /// that may warn about equal times and shows a success box; a value means a silent save.
        /// </summary>
        public async Task SaveScheduler(bool? param)
        {
            if (AreAutoTuneupAndScanTimesEqual() && !param.HasValue)
            {
                var d = FennolinMessageBox.ShowDialog("Scheduling Time Warning", "The Auto Scan and Auto Tuneup are at the same time",
                        "Please change one of the tiems and save again", FennoLinMessageBoxType.OK, "OK", false, false, "", null, 600, 265,
                        TextAlignment.Center, "Cancel");
                return;
            }

            SubscriptionUtils su = new SubscriptionUtils();
            if (su.getRegistrationStatus("", false) == RegistrationResponseTypes.RegisteredPaid)
            {
                _logger.Trace("[Settings] Saving settings+++");
                // The lock covers only SaveSchedulerSettings; the registration check and the
                // warning dialog run before it.
                await _schedulerSaveLock.WaitAsync();
                try
                {
                    await SaveSchedulerSettings(param);
                }
                catch (Exception e)
                {
                    _logger.Error("[SaveScheduler] Exception", e);
                    // A failed save is logged, finally still releases the lock, and the summary
                    // strings are not refreshed.
                    return;
                }
                finally
                {
                    _schedulerSaveLock.Release();
                }
                // Refreshes the one-line summaries next to each scheduler entry; they are computed
                // from the fields and have no setters of their own.
                OnPropertyChanged(nameof(SchedulerScanString));
                OnPropertyChanged(nameof(SchedulerUpdateString));
                OnPropertyChanged(nameof(SchedulerTuneupString));
                OnPropertyChanged(nameof(SchedulerShredString));
                OnPropertyChanged(nameof(SchedulerUninstallString));
                OnPropertyChanged(nameof(SchedulerServicesString));
                if (!param.HasValue)
                    MessageBox.Show("Settings saved successfully!", "Settings", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// param is not used; it is in the signature so the command can pass its argument.
        /// </summary>
        public bool CanSaveScheduler(bool? param)
        {
            return (IsDirty || Update.UpdateSettingsViewModel.IsDirty) && IsActivated;
        }

        private bool _isDirty;

        /// <summary>
        /// Private dirty flag. Assigning it through this property raises PropertyChanged, starts a
        /// silent SaveScheduler(true) on a thread-pool thread without awaiting it, and refreshes
        /// the scheduler summaries. Code that must not start that save, such as LoadSettings and
        /// the save methods, writes _isDirty directly.
        /// </summary>
        private bool IsDirty
        {
            get { return _isDirty; }
            set
            {
                SetProperty(ref _isDirty, value);    
                // Runs on every assignment, whether or not the value changed.
                Task.Run(() => { SaveScheduler(true); });
                OnPropertyChanged(nameof(SchedulerScanString));
                OnPropertyChanged(nameof(SchedulerUpdateString));
                OnPropertyChanged(nameof(SchedulerTuneupString));
                OnPropertyChanged(nameof(SchedulerShredString));
                OnPropertyChanged(nameof(SchedulerServicesString));
                OnPropertyChanged(nameof(SchedulerUninstallString));
            }
        }

        /// <summary>
        /// Copies stored settings into backing fields rather than properties, so loading neither
        /// sets IsDirty nor starts the background scheduler save. It also rebuilds the
        /// ignored-object collections and starts or stops the uninstaller service to match the
        /// stored popup flags.
        /// </summary>
        private void LoadSettings()
        {
            _isScanSchedulingEnabled = _applicationSettings.IsScanSchedulingEnabled;
            _autoScanAction = _applicationSettings.AutoScanAction;
            _autoScanStartDate = _applicationSettings.AutoScanStartDate;
            _autoScanDaysInterval = _applicationSettings.AutoScanDaysInterval;
            _autoScanWhenIdle = _applicationSettings.AutoScanWhenIdle;
            _autoScanMissedTaskAction = _applicationSettings.AutoScanMissedTaskAction;

            _isTuneupSchedulingEnabled = _applicationSettings.IsTuneupSchedulingEnabled;
            _autoTuneupAction = _applicationSettings.AutoTuneupAction;
            _autoTuneupStartDate = _applicationSettings.AutoTuneupStartDate;
            _autoTuneupDaysInterval = _applicationSettings.AutoTuneupDaysInterval;
            _autoTuneupWhenIdle = _applicationSettings.AutoTuneupWhenIdle;
            _autoTuneupMissedTaskAction = _applicationSettings.AutoTuneupMissedTaskAction;

            _isShredSchedulingEnabled = _applicationSettings.IsShredSchedulingEnabled;

            // The stored drive is matched by display name; if none matches the first drive is
            // used, and with no drives the selection is null.
            _selectedDrive = Drives.FirstOrDefault(d => d.DisplayName == _applicationSettings.SelectedDrive);
            if (_selectedDrive == null)
                _selectedDrive = Drives.FirstOrDefault();
            // Stored integers are cast to the enums without a range check.
            _driveShredOption = (ShredType)_applicationSettings.DriveShredOption;
            _shredOperationType = (ShredOperation)_applicationSettings.ShredOperationType;
            _autoShredStartDate = _applicationSettings.AutoShredStartDate;
            // Shred hour and minute default to 1 unless the stored text is non-empty and all
            // digits: "7" gives 7, while " 7" or "-1" keep the default.
            _selectedShredHour = 1;
            if (!String.IsNullOrEmpty(_applicationSettings.SelectedShredHour) && _applicationSettings.SelectedShredHour.All(char.IsDigit))
                _selectedShredHour = Int32.Parse(_applicationSettings.SelectedShredHour);
            _selectedShredMinute = 1;
            if (!String.IsNullOrEmpty(_applicationSettings.SelectedShredMinute) && _applicationSettings.SelectedShredMinute.All(char.IsDigit))
                _selectedShredMinute = Int32.Parse(_applicationSettings.SelectedShredMinute);
            _selectedShredAMPM = _applicationSettings.SelectedShredAMPM;
            _autoShredDaysInterval = _applicationSettings.AutoShredDaysInterval;
            _shredWhenIdle = _applicationSettings.AutoShredWhenIdle;
            _autoShredMissedTaskAction = _applicationSettings.AutoShredMissedTaskAction;

            _isSmartScanCleanEnabled = _applicationSettings.IsSmartScanCleanEnabled;
            _smartScanCleanSize = _applicationSettings.SmartScanCleanSize;
            _smartScanCleanUnit = _applicationSettings.SmartScanCleanUnit;

            // The log-report flag comes from the logger, not from settings, and the save methods
            // write it back to the logger.
            _enableLogReports = _logger.IsLogReportsEnabled;
            _enableSilentBugReporting = _applicationSettings.IsSilentBugReportingEnabled;
            _enableRightClickShredder = _applicationSettings.IsRightClickShredderEnabled;

            _isAutoRunOnStartup = _applicationSettings.IsAutoRunOnStartup;
            _enableAutoUpdate = _applicationSettings.IsAutoUpdateEnabled;

            _enableScanNotifications = _applicationSettings.EnableScanNotifications;
            _disableScanNotifications = _applicationSettings.DisableScanNotifications;
            // Settings store the inverse flag DisableUpdateNotifications, so the value is negated
            // on load and again on save.
            _enableUpdateNotifications = !_applicationSettings.DisableUpdateNotifications;

            _isCloseAfterRepair = _applicationSettings.IsCloseAfterRepair;
            _isAutoRepairAfterScan = _applicationSettings.IsAutoRepairAfterScan;

            _newServicePopupEnabled = _applicationSettings.NewServicePopupEnabled;

            _selectedMonitoringAction = _applicationSettings.MonitoringAction;

            _uid = _applicationSettings.UID;


            // Scan hour defaults to 1 and scan minute to 0 when the stored text is empty or
            // contains a non-digit character.
            _selectedScanAMPM = _applicationSettings.AutoScanTimeAMPM;
            _selectedScanHour = 1;
            if (!String.IsNullOrEmpty(_applicationSettings.AutoScanTimeHour) && _applicationSettings.AutoScanTimeHour.All(char.IsDigit))
                _selectedScanHour = Int32.Parse(_applicationSettings.AutoScanTimeHour);
            _selectedScanMinute = 0;
            if (!String.IsNullOrEmpty(_applicationSettings.AutoScanTimeMinute) && _applicationSettings.AutoScanTimeMinute.All(char.IsDigit))
                _selectedScanMinute = Int32.Parse(_applicationSettings.AutoScanTimeMinute);

            // Tuneup hour uses TryParse instead, which also accepts surrounding whitespace or a
            // sign, so " 7" gives 7. A failed parse writes 0 to the out value, so the hour is
            // reset to 1 afterwards.
            _selectedTuneupHour = 1;
            if (!Int32.TryParse(_applicationSettings.ScheduledTuneupHour, out _selectedTuneupHour))
                _selectedTuneupHour = 1;
            _selectedTuneupMinute = 0;
            // A failed minute parse leaves 0, which TryParse writes on failure.
            Int32.TryParse(_applicationSettings.ScheduledTuneupMinute, out _selectedTuneupMinute);
            _selectedTuneupAMPM = _applicationSettings.ScheduledTuneupAMPM;

            _subscriptionExpiredNotification = _applicationSettings.IsSubscriptionExpiredNotificationEnabled;

            _fileDeleteOption = _applicationSettings.FileDeleteOption;
            _isCloseAfterRepair = _applicationSettings.IsCloseAfterRepair;

            // The registry key and value lists are copied into new observable collections; edits
            // stay in memory until SaveSettings writes them back.
            IgnoredRegistryKeys = new ObservableCollection<string>(_applicationSettings.IgnoredRegistryKeys);
            IgnoredRegistryValues = new ObservableCollection<string>(_applicationSettings.IgnoredRegistryValues);
            // The combined ignore list starts with the stored registry keys, then adds file and
            // folder paths, then excluded cookies.
            var ignoredItems = _applicationSettings.IgnoredKeys.Select(s => new IgnoredItemViewModel() { Type = "Registry Key", Path = s }).ToList();

            // Only paths that exist on disk at load time are shown, typed as File or Folder; a
            // path that is neither is left out, and an exception for one path is swallowed so the
            // rest still load.
            foreach (var ignorePath in RegistryUtils.GetIgnoredFilesSettings(false))
            {
                try
                {
                    if (File.Exists(ignorePath))
                        ignoredItems.Add(new IgnoredItemViewModel() { Type = "File", Path = ignorePath });
                    if (Directory.Exists(ignorePath))
                        ignoredItems.Add(new IgnoredItemViewModel() { Type = "Folder", Path = ignorePath });
                }
                catch (Exception)
                {

                }
            }
            // Cookie entries are listed as the exclusion service holds them.
            foreach (var cookie in _cookieExclusionListService.ExcludedCookies)
            {
                ignoredItems.Add(new IgnoredItemViewModel() { Type = "Cookie", Path = cookie });
            }
            IgnoredItems = new ObservableCollection<IgnoredItemViewModel>(ignoredItems);

            _enableUninstallProgramNotification = _applicationSettings.IsUninsatllAppPopupEnabled;
            _enableUninstallCleanProgramNotification = _applicationSettings.IsUninsatllAppCleanedPopupEnabled;
            _enableTuneupNotification = _applicationSettings.IsTuneupNotificationEnabled;
            _enableRightClickUninstall = _applicationSettings.IsRightClickUninstallEnabled;
            // The uninstaller service runs when either the uninstall popup or the new-service
            // popup is enabled, and is stopped otherwise.
            if (_enableUninstallProgramNotification || _newServicePopupEnabled)
                _uninstallerService.StartUninstallerService();
            else
                _uninstallerService.StopUninstallerService();

            _enableSmartScanNotification = _applicationSettings.IsSmartScanPopupEnabled;

            // Cleared last, directly on the field, so neither the assignments above nor the
            // earlier Drives assignment in the constructor leaves the view model dirty.
            _isDirty = false;
        }

        /// <summary>
        /// Writes the paid-only general settings, then applies side effects: log reports on the
        /// logger, auto update on or off in the reminder service, the boot-start task, the
        /// uninstaller service and the uninstall context menu. A failure in those steps is logged
        /// at trace level and the settings are still saved; _isDirty is cleared again once the save
        /// task finishes without faulting.
        /// </summary>
        private Task SaveSettings()
        {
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
            // IgnoredKeys is written only when the collection exists.
            if (IgnoredKeys != null)
                _applicationSettings.IgnoredKeys = IgnoredKeys.ToList();

            _applicationSettings.IsSilentBugReportingEnabled = _enableSilentBugReporting;
            _applicationSettings.IsSubscriptionExpiredNotificationEnabled = _subscriptionExpiredNotification;

            _applicationSettings.IsUninsatllAppPopupEnabled = _enableUninstallProgramNotification;
            _applicationSettings.IsUninsatllAppCleanedPopupEnabled = _enableUninstallCleanProgramNotification;
            _applicationSettings.IsSmartScanPopupEnabled = _enableSmartScanNotification;
            _applicationSettings.IsRightClickUninstallEnabled = _enableRightClickUninstall;

            try
            {
                _logger.IsLogReportsEnabled = EnableLogReports;

                // Unlike SaveFreeVersionSettings, auto update here follows EnableAutoUpdate alone.
                if (!EnableAutoUpdate)
                    _reminderService.DisableAutoUpdate();
                else
                    _reminderService.EnableAutoUpdate();

                SchedulerUtils su = new SchedulerUtils(System.Reflection.Assembly.GetEntryAssembly().Location);
                // Auto run on startup is kept as a scheduled boot-start task, created when enabled
                // and deleted otherwise.
                if (_isAutoRunOnStartup)
                    su.ScheduleBootStart();
                else
                    su.DeleteScheduledFennoLinStart();

                if (_enableUninstallProgramNotification || _newServicePopupEnabled)
                    _uninstallerService.StartUninstallerService();
                else
                    _uninstallerService.StopUninstallerService();  

                if (EnableRightClickUninstall)
                    RegistryUtils.CreateUninstallContextMenu();
                else
                    RegistryUtils.RemoveUninstallContextMenu();

            }
            catch (Exception e)
            {
                _logger.Trace("[SaveSettings] Exception=" + e.Message);
            }

            // The continuation runs after Save completes and clears _isDirty unless the task
            // faulted; the returned task completes after this continuation.
            return _applicationSettings.Save().ContinueWith(t =>
            {
                if (!t.IsFaulted && t.IsCompleted)
                    _isDirty = false;
            });
        }

        /// <summary>
        /// Writes the settings available to every user and applies their side effects: log reports,
        /// the weekly scan reminder, auto update for unpaid users, boot start, the shredder and
        /// uninstall context menus, the uninstaller service and the tuneup reminder. Exceptions
        /// from these steps are swallowed silently and the free-version settings are saved
        /// regardless. isFirstRun is only passed on to EnableAutoUpdate.
        /// </summary>
        public Task SaveFreeVersionSettings(Boolean isFirstRun)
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

                // The weekly free scan reminder is on unless scan notifications are disabled.
                if (DisableScanNotifications)               
                    _reminderService.SetFreeWeeklyScanReminder(false);
                else
                    _reminderService.SetFreeWeeklyScanReminder(true);

                SubscriptionUtils sus = new SubscriptionUtils();
                // For unpaid users auto update is disabled only when both automatic updates and
                // update notifications are off; either one being on enables it. Paid users skip
                // this step here, since SaveSettings and UpadateAutoUpdateScheduling set it for
                // them.
                if (sus.getRegistrationStatus("", false) != RegistrationResponseTypes.RegisteredPaid)
                {
                    if (!EnableAutoUpdate && !EnableUpdateNotifications)
                        _reminderService.DisableAutoUpdate();
                    else
                        _reminderService.EnableAutoUpdate(isFirstRun);
                }                

                SchedulerUtils su = new SchedulerUtils(System.Reflection.Assembly.GetEntryAssembly().Location);
                if (_isAutoRunOnStartup)
                    su.ScheduleBootStart();
                else
                    su.DeleteScheduledFennoLinStart();

                if (_enableRightClickShredder)
                    RegistryUtils.CreateShredderContextMenu();
                else
                    RegistryUtils.RemoveShredderContextMenu();

                if (_enableUninstallProgramNotification || _newServicePopupEnabled)
                    _uninstallerService.StartUninstallerService();
                else
                   _uninstallerService.StopUninstallerService();

                // The tuneup reminder is changed only after the first run, with 0 passed to
                // EnableTunupAnalyzeReminder.
                if (!_reminderService.IsFirstRun())
                {
                    if (_enableTuneupNotification)
                        _reminderService.EnableTunupAnalyzeReminder(0);
                    else
                        _reminderService.DisableTunupAnalyzeReminder();
                }


                if (EnableRightClickUninstall)
                    RegistryUtils.CreateUninstallContextMenu();
                else
                    RegistryUtils.RemoveUninstallContextMenu();


                if (_enableUninstallProgramNotification || _newServicePopupEnabled)
                    _uninstallerService.StartUninstallerService();
                else
                    _uninstallerService.StopUninstallerService();
            }
            catch (Exception)
            {
            }

            // Returns the store's free-version save task; unlike SaveSettings, no continuation
            // touches _isDirty.
            return _applicationSettings.SaveFreeVersionSettings();
        }

        /// <summary>
        /// Writes each scheduler group to settings and right away recreates or deletes its
        /// scheduled task: scan, tuneup, auto update, shred, then the uninstall monitor and smart
        /// scan cleaning. The Upadate* calls read the view model fields, not the settings just
        /// written. Only an interactive save with a null param clears _isDirty; a silent save
        /// leaves it, so the Save button stays enabled.
        /// </summary>
        public Task SaveSchedulerSettings(bool? param)
        {
            if (!param.HasValue)
                _isDirty = false;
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

                UpadateAutoScanScheduling();

                _applicationSettings.IsTuneupSchedulingEnabled = _isTuneupSchedulingEnabled;
                _applicationSettings.AutoTuneupAction = _autoTuneupAction;
                _applicationSettings.AutoTuneupStartDate = _autoTuneupStartDate;
                _applicationSettings.AutoTuneupDaysInterval = _autoTuneupDaysInterval;
                _applicationSettings.AutoTuneupWhenIdle = _autoTuneupWhenIdle;
                _applicationSettings.ScheduledTuneupHour = _selectedTuneupHour.ToString();
                _applicationSettings.ScheduledTuneupMinute = _selectedTuneupMinute.ToString();
                _applicationSettings.ScheduledTuneupAMPM = _selectedTuneupAMPM;
                _applicationSettings.AutoTuneupMissedTaskAction = _autoTuneupMissedTaskAction;
                UpadateAutoTuneupScheduling();

                _applicationSettings.IsAutoUpdateEnabled = EnableAutoUpdate;
                UpadateAutoUpdateScheduling();

                _applicationSettings.IsShredSchedulingEnabled = _isShredSchedulingEnabled;
                // A null SelectedDrive is stored as a null display name.
                _applicationSettings.SelectedDrive = SelectedDrive?.DisplayName;
                // Enums are stored as integers, which LoadSettings casts back.
                _applicationSettings.DriveShredOption = (int)_driveShredOption;
                _applicationSettings.ShredOperationType = (int)_shredOperationType;
                _applicationSettings.AutoShredStartDate = _autoShredStartDate;
                _applicationSettings.SelectedShredHour = _selectedShredHour.ToString();
                _applicationSettings.SelectedShredMinute = _selectedShredMinute.ToString();
                _applicationSettings.SelectedShredAMPM = _selectedShredAMPM;
                _applicationSettings.AutoShredDaysInterval = _autoShredDaysInterval;
                _applicationSettings.AutoShredWhenIdle = _shredWhenIdle;
                _applicationSettings.AutoShredMissedTaskAction = _autoShredMissedTaskAction;

                UpadateAutoShredScheduling();

                _applicationSettings.MonitoringAction = _selectedMonitoringAction;

                _applicationSettings.IsUninsatllAppPopupEnabled = _enableUninstallProgramNotification;
                if (_enableUninstallProgramNotification || _newServicePopupEnabled)
                    _uninstallerService.StartUninstallerService();
                else
                    _uninstallerService.StopUninstallerService();

                _applicationSettings.IsUninsatllAppCleanedPopupEnabled = _enableUninstallCleanProgramNotification;



                _applicationSettings.IsSmartScanCleanEnabled = _isSmartScanCleanEnabled;
                _applicationSettings.SmartScanCleanSize = _smartScanCleanSize;
                _applicationSettings.SmartScanCleanUnit = _smartScanCleanUnit;

            }
            catch (Exception)
            {
                throw;
            }

            // Returns the store's scheduler save task for SaveScheduler to await.
            return _applicationSettings.SaveSchedulerSettings();

        }

        /// <summary>
        /// Creates or deletes the scheduled scan. With useCurrentTime the time is now plus 15
        /// minutes in 12-hour form: 23:50 becomes 00:05, giving AM, hour 12 and minute "5" with no
        /// zero padding, and 13:20 gives PM, 1 and "35". Otherwise the selected hour, minute and
        /// AM/PM are used. Action, interval, start date, idle flag and run-missed flag come from
        /// the fields in both cases.
        /// </summary>
        public void UpadateAutoScanScheduling(Boolean useCurrentTime = false)
        {
            String scanHour = "";
            String scanMinute = "";
            String scanAMPM = "";
            if (useCurrentTime)
            {
                DateTime currentTime = DateTime.Now.AddMinutes(15);
                scanAMPM = currentTime.Hour >= 12 ? "PM" : "AM";
                // Hours 0 and 12 both map to 12; other hours take the remainder, so 13 gives 1.
                scanHour = (currentTime.Hour % 12 == 0 ? 12 : currentTime.Hour % 12).ToString();
                scanMinute = currentTime.Minute.ToString();
            }
            else
            {
                scanHour = _selectedScanHour.ToString();
                scanMinute = _selectedScanMinute.ToString();
                scanAMPM = _selectedScanAMPM;
            }

            SchedulerUtils su = new SchedulerUtils(System.Reflection.Assembly.GetEntryAssembly().Location);
            if (_isScanSchedulingEnabled)
            {
                // The last argument is true for missed-task codes 1 and 2 and false for 3.
                su.CreateScheduledScan(_autoScanAction, _autoScanDaysInterval, _autoScanStartDate,
                    scanHour, scanMinute,
                    scanAMPM, _autoScanWhenIdle, (_autoScanMissedTaskAction != 3));
            }
            else
                su.DeleteScheduledScan();
        }

        /// <summary>
        /// Same time handling as UpadateAutoScanScheduling, applied to the tuneup task; the local
        /// variables keep the scan names.
        /// </summary>
        public void UpadateAutoTuneupScheduling(Boolean useCurrentTime = false)
        {
            String scanHour = "";
            String scanMinute = "";
            String scanAMPM = "";
            if (useCurrentTime)
            {
                DateTime currentTime = DateTime.Now.AddMinutes(15);
                scanAMPM = currentTime.Hour >= 12 ? "PM" : "AM";
                scanHour = (currentTime.Hour % 12 == 0 ? 12 : currentTime.Hour % 12).ToString();
                scanMinute = currentTime.Minute.ToString();
            }
            else
            {
                scanHour = _selectedTuneupHour.ToString();
                scanMinute = _selectedTuneupMinute.ToString();
                scanAMPM = _selectedTuneupAMPM;
            }

            SchedulerUtils su = new SchedulerUtils(System.Reflection.Assembly.GetEntryAssembly().Location);
            if (_isTuneupSchedulingEnabled)
            {
                su.CreateScheduledTuneup(_autoTuneupAction, _autoTuneupDaysInterval, _autoTuneupStartDate,
                    scanHour, scanMinute,
                    scanAMPM, _autoTuneupWhenIdle, (_autoTuneupMissedTaskAction != 3));
            }
            else
                su.DeleteAutoTuneupTask();
        }

        /// <summary>
        /// Same pattern for the shred task, which takes no action code.
        /// </summary>
        public void UpadateAutoShredScheduling(Boolean useCurrentTime = false)
        {
            String scanHour = "";
            String scanMinute = "";
            String scanAMPM = "";
            if (useCurrentTime)
            {
                DateTime currentTime = DateTime.Now.AddMinutes(15);
                scanAMPM = currentTime.Hour >= 12 ? "PM" : "AM";
                scanHour = (currentTime.Hour % 12 == 0 ? 12 : currentTime.Hour % 12).ToString();
                scanMinute = currentTime.Minute.ToString();
            }
            else
            {
                scanHour = _selectedShredHour.ToString();
                scanMinute = _selectedShredMinute.ToString();
                scanAMPM = _selectedShredAMPM; 
            }

            SchedulerUtils su = new SchedulerUtils(System.Reflection.Assembly.GetEntryAssembly().Location);
            if (_isShredSchedulingEnabled)
            {
                su.CreateScheduledShred(_autoShredDaysInterval, _autoShredStartDate,
                    scanHour, scanMinute,
                    scanAMPM, _shredWhenIdle, (_autoShredMissedTaskAction != 3));
            }
            else
                su.DeleteAutoShredTask();
        }

        /// <summary>
        /// When enabled, auto update is disabled and then enabled again in the reminder service;
        /// when off, it is only disabled.
        /// </summary>
        public void UpadateAutoUpdateScheduling()
        {
            SchedulerUtils su = new SchedulerUtils(System.Reflection.Assembly.GetEntryAssembly().Location);
            if (EnableAutoUpdate)
            {
                _reminderService.DisableAutoUpdate();
                _reminderService.EnableAutoUpdate();  
            }
            else
                _reminderService.DisableAutoUpdate();
        }

        /// <summary>
        /// Replaces ScanResults with a new instance, and SetProperty notifies bindings.
        /// </summary>
        public void UpdateScanResults()
        {
            ScanResults = new ScanResultsViewModel();
        }

        /// <summary>
        /// Backing fields for the auto scan schedule; LoadSettings and the save methods use them
        /// directly, bypassing the property setters.
        /// </summary>
        private bool _isScanSchedulingEnabled;
        private int _autoScanAction;
        private DateTime _autoScanStartDate;
        private int _autoScanDaysInterval;

        private Dictionary<int, string> _autoScanActions;
        private int _selectedScanHour;
        private int _selectedTuneupHour;
        private int _selectedScanMinute;
        private int _selectedTuneupMinute;
        private string _selectedScanAMPM;
        private string _selectedTuneupAMPM;
        private bool _autoScanWhenIdle;
        private bool _autoTuneupWhenIdle;
        private bool _newServicePopupEnabled;



        /// <summary>
        /// Missed scan action code, 1 to 3 as listed in ScanMissedTaskActions.
        /// </summary>
        private int _autoScanMissedTaskAction;


        /// <summary>
        /// Scheduler properties follow this pattern: only a real change, as reported by
        /// SetProperty, sets IsDirty, which in turn starts the silent scheduler save.
        /// </summary>
        public bool IsScanSchedulingEnabled
        {
            get { return _isScanSchedulingEnabled; }
            set
            {
                if (SetProperty(ref _isScanSchedulingEnabled, value))
                {
                    IsDirty = true;
                }
            }
        }

        public DateTime AutoScanStartDate
        {
            get { return _autoScanStartDate; }
            set
            {
                if (SetProperty(ref _autoScanStartDate, value))
                {
                    IsDirty = true;
                }
            }
        }

        public int AutoScanDaysInterval
        {
            get { return _autoScanDaysInterval; }
            set
            {
                if (SetProperty(ref _autoScanDaysInterval, value))
                {
                    IsDirty = true;
                }
            }
        }

        public int AutoScanAction
        {
            get { return _autoScanAction; }
            set
            {
                if (SetProperty(ref _autoScanAction, value))
                    IsDirty = true;
            }
        }

        public int AutoScanMissedTaskAction
        {
            get { return _autoScanMissedTaskAction; }
            set
            {
                if (SetProperty(ref _autoScanMissedTaskAction, value))
                    IsDirty = true;
            }
        }

        /// <summary>
        /// Read-only access to the scan action map for the selector.
        /// </summary>
        public Dictionary<int, string> AutoScanActions
        {
            get { return _autoScanActions; }
        }

        public int SelectedScanHour
        {
            get { return _selectedScanHour; }
            set
            {
                if (SetProperty(ref _selectedScanHour, value))
                {
                    IsDirty = true;

                }
            }
        }

        public int SelectedTuneupHour
        {
            get { return _selectedTuneupHour; }
            set
            {
                if (SetProperty(ref _selectedTuneupHour, value))
                {
                    IsDirty = true;

                }
            }
        }

        public int SelectedScanMinute
        {
            get { return _selectedScanMinute; }
            set
            {
                if (SetProperty(ref _selectedScanMinute, value))
                {
                    IsDirty = true;

                }
            }
        }

        public int SelectedTuneupMinute
        {
            get { return _selectedTuneupMinute; }
            set
            {
                if (SetProperty(ref _selectedTuneupMinute, value))
                {
                    IsDirty = true;

                }
            }
        }

        /// <summary>
        /// Holds the string chosen from AMPM, "AM" or "PM".
        /// </summary>
        public string SelectedScanAMPM
        {
            get { return _selectedScanAMPM; }
            set { if (SetProperty(ref _selectedScanAMPM, value)) IsDirty = true; }
        }

        public string SelectedTuneupAMPM
        {
            get { return _selectedTuneupAMPM; }
            set { if (SetProperty(ref _selectedTuneupAMPM, value)) IsDirty = true; }
        }

        public bool AutoScanWhenIdle
        {
            get { return _autoScanWhenIdle; }
            set { if (SetProperty(ref _autoScanWhenIdle, value)) IsDirty = true; }
        }

        public bool AutoTuneupWhenIdle
        {
            get { return _autoTuneupWhenIdle; }
            set { if (SetProperty(ref _autoTuneupWhenIdle, value)) IsDirty = true; }
        }

        /// <summary>
        /// Written to settings only by SaveSettings, which runs for paid registrations.
        /// </summary>
        private bool _subscriptionExpiredNotification;
        public bool SubscriptionExpiredNotification
        {
            get { return _subscriptionExpiredNotification; }
            set
            {
                if (SetProperty(ref _subscriptionExpiredNotification, value))
                {
                    IsDirty = true;
                }
            }
        }

        // For Auto-Tune

        private bool _isTuneupSchedulingEnabled;
        /// <summary>
        /// Backing fields for the auto tuneup schedule, with the same meanings as the scan ones.
        /// </summary>
        private DateTime _autoTuneupStartDate;
        private int _autoTuneupDaysInterval;
        private int _autoTuneupAction;
        private Dictionary<int, string> _autoTuneupActions;
        private int _autoTuneupMissedTaskAction;


        public bool IsTuneupSchedulingEnabled
        {
            get { return _isTuneupSchedulingEnabled; }
            set
            {
                if (SetProperty(ref _isTuneupSchedulingEnabled, value))
                {
                    IsDirty = true;
                }
            }
        }

        public DateTime AutoTuneupStartDate
        {
            get { return _autoTuneupStartDate; }
            set
            {
                if (SetProperty(ref _autoTuneupStartDate, value))
                {
                    IsDirty = true;
                }
            }
        }

        public int AutoTuneupDaysInterval
        {
            get { return _autoTuneupDaysInterval; }
            set
            {
                if (SetProperty(ref _autoTuneupDaysInterval, value))
                {
                    IsDirty = true;
                }
            }
        }

        public int AutoTuneupAction
        {
            get { return _autoTuneupAction; }
            set
            {
                if (SetProperty(ref _autoTuneupAction, value))
                    IsDirty = true;
            }
        }

        public int AutoTuneupMissedTaskAction
        {
            get { return _autoTuneupMissedTaskAction; }
            set
            {
                if (SetProperty(ref _autoTuneupMissedTaskAction, value))
                    IsDirty = true;
            }
        }

        public Dictionary<int, string> AutoTuneupActions
        {
            get { return _autoTuneupActions; }
        }

        /// <summary>
        /// The new-service popup also keeps the uninstaller service running, because each save
        /// checks it together with the uninstall popup.
        /// </summary>
        public bool NewServicePopupEnabled
        {
            get { return _newServicePopupEnabled; }
            set
            {
                if (SetProperty(ref _newServicePopupEnabled, value))
                    IsDirty = true;
            }
        }
        // For drive shredder

        private bool _isShredSchedulingEnabled;
        /// <summary>
        /// Backing fields for the scheduled drive shred.
        /// </summary>
        private List<DriveForShredSimpleViewModel> _drives;
        private DriveForShredSimpleViewModel _selectedDrive;
        private Dictionary<ShredType, string> _driveShredOptions;
        private ShredType _driveShredOption;
        private Dictionary<ShredOperation, string> _shredOperationTypes;
        private ShredOperation _shredOperationType;
        private DateTime _autoShredStartDate;
        private int _autoShredDaysInterval;
        private int _selectedShredHour;
        private int _selectedShredMinute;
        private string _selectedShredAMPM;
        private bool _shredWhenIdle;
        private int _autoShredMissedTaskAction;

        /// <summary>
        /// Unlike the other scheduler switches, this setter does not set IsDirty;
        /// ExecuteToggleScheduler starts the silent save itself after toggling it.
        /// </summary>
        public bool IsShredSchedulingEnabled
        {
            get { return _isShredSchedulingEnabled; }
            set
            {
                SetProperty(ref _isShredSchedulingEnabled, value);
            }
        }

        /// <summary>
        /// Writes _isDirty directly, so replacing the list marks the view model dirty without
        /// starting the background save.
        /// </summary>
        public List<DriveForShredSimpleViewModel> Drives
        {
            get { return _drives; }
            set
            {
                var setProp = SetProperty(ref _drives, value);
                if (setProp) _isDirty = true;
            }
        }

        public DriveForShredSimpleViewModel SelectedDrive
        {
            get { return _selectedDrive; }
            set
            {
                if (SetProperty(ref _selectedDrive, value))
                {
                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// The option maps have plain setters that notify but do not mark anything dirty.
        /// </summary>
        public Dictionary<ShredType, string> DriveShredOptions
        {
            get { return _driveShredOptions; }
            set
            {
                SetProperty(ref _driveShredOptions, value);
            }
        }

        public ShredType DriveShredOption
        {
            get { return _driveShredOption; }
            set
            {
                if (SetProperty(ref _driveShredOption, value))
                {
                    IsDirty = true;
                }
            }
        }

        public Dictionary<ShredOperation, string> ShredOperationTypes
        {
            get { return _shredOperationTypes; }
            set
            {
                SetProperty(ref _shredOperationTypes, value);
            }
        }

        public ShredOperation ShredOperationType
        {
            get { return _shredOperationType; }
            set
            {
                if (SetProperty(ref _shredOperationType, value))
                {
                    IsDirty = true;
                }
            }
        }

        public DateTime AutoShredStartDate
        {
            get { return _autoShredStartDate; }
            set
            {
                if (SetProperty(ref _autoShredStartDate, value))
                {
                    IsDirty = true;
                }
            }
        }

        public int AutoShredDaysInterval
        {
            get { return _autoShredDaysInterval; }
            set
            {
                if (SetProperty(ref _autoShredDaysInterval, value))
                {
                    IsDirty = true;
                }
            }
        }

        public int SelectedShredHour
        {
            get { return _selectedShredHour; }
            set
            {
                if (SetProperty(ref _selectedShredHour, value))
                {
                    IsDirty = true;

                }
            }
        }

        public int SelectedShredMinute
        {
            get { return _selectedShredMinute; }
            set
            {
                if (SetProperty(ref _selectedShredMinute, value))
                {
                    IsDirty = true;

                }
            }
        }

        public String SelectedShredAMPM
        {
            get { return _selectedShredAMPM; }
            set
            {
                if (SetProperty(ref _selectedShredAMPM, value))
                    IsDirty = true;
            }
        }

        public bool AutoShredWhenIdle
        {
            get { return _shredWhenIdle; }
            set { if (SetProperty(ref _shredWhenIdle, value)) IsDirty = true; }
        }

        public int AutoShredMissedTaskAction
        {
            get { return _autoShredMissedTaskAction; }
            set
            {
                if (SetProperty(ref _autoShredMissedTaskAction, value))
                    IsDirty = true;
            }
        }

        private bool _enableRightClickUninstall;
        public bool EnableRightClickUninstall
        {
            get { return _enableRightClickUninstall; }
            set
            {
                if (SetProperty(ref _enableRightClickUninstall, value))
                {
                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Tab selection flags; ExecuteToggleSelectedTabCommand sets at most one of them, and none
        /// of them affects the dirty state.
        /// </summary>
        private bool _settingsSelected;
        public bool SettingsSelected
        {
            get { return _settingsSelected; }
            set { SetProperty(ref _settingsSelected, value); }
        }

        private Visibility _saveVisibilityState;
        /// <summary>
        /// Bindable visibility value whose setter only notifies.
        /// </summary>
        public Visibility SaveVisibilityState
        {
            get { return _saveVisibilityState; }
            set { SetProperty(ref _saveVisibilityState, value); }
        }

        private bool _schedulerSelected;
        public bool SchedulerSelected
        {
            get { return _schedulerSelected; }
            set { SetProperty(ref _schedulerSelected, value); }
        }

        private bool _registryBackupSelected;
        public bool RegistryBackupSelected
        {
            get { return _registryBackupSelected; }
            set { SetProperty(ref _registryBackupSelected, value); }
        }

        private bool _ignoredObjectsSelected;
        public bool IgnoredObjectsSelected
        {
            get { return _ignoredObjectsSelected; }
            set { SetProperty(ref _ignoredObjectsSelected, value); }
        }

        private bool _historySelected;
        public bool HistorySelected
        {
            get { return _historySelected; }
            set { SetProperty(ref _historySelected, value); }
        }

        private bool _aboutSelected;
        public bool AboutSelected
        {
            get { return _aboutSelected; }
            set { SetProperty(ref _aboutSelected, value); }
        }

        private bool _helpSelected;
        public bool HelpSelected
        {
            get { return _helpSelected; }
            set { SetProperty(ref _helpSelected, value); }
        }

        private bool subscriptionsSelected;
        public bool SubscriptionsSelected
        {
            get { return subscriptionsSelected; }
            set { SetProperty(ref subscriptionsSelected, value); }
        }

        private bool _upgradeSelected;
        public bool UpgradeSelected
        {
            get { return _upgradeSelected; }
            set { SetProperty(ref _upgradeSelected, value); }
        }

        // For General

        private bool _isAutoRunOnStartup;
        /// <summary>
        /// Saved by both SaveSettings and SaveFreeVersionSettings, each of which creates or deletes
        /// the boot-start task.
        /// </summary>
        public bool IsAutoRunOnStartup
        {
            get { return _isAutoRunOnStartup; }
            set
            {
                if (SetProperty(ref _isAutoRunOnStartup, value))
                {
                    IsDirty = true;
                }
            }
        }

        private bool _disableScanNotifications;
        /// <summary>
        /// When true, SaveFreeVersionSettings turns off the weekly free scan reminder.
        /// </summary>
        public bool DisableScanNotifications
        {
            get { return _disableScanNotifications; }
            set
            {
                if (SetProperty(ref _disableScanNotifications, value))
                {
                    IsDirty = true;
                }
            }
        }

        private bool _enableUpdateNotifications;
        /// <summary>
        /// Stored inverted as DisableUpdateNotifications; for unpaid users it keeps auto update
        /// enabled in the reminder service even when EnableAutoUpdate is false.
        /// </summary>
        public bool EnableUpdateNotifications
        {
            get { return _enableUpdateNotifications; }
            set
            {
                if (SetProperty(ref _enableUpdateNotifications, value))
                {
                    IsDirty = true;
                }
            }
        }

        private bool _enableAutoUpdate;
        /// <summary>
        /// Saved by SaveFreeVersionSettings and SaveSchedulerSettings; it also drives
        /// SchedulerUpdateString and the confirmation in ExecuteToggleScheduler.
        /// </summary>
        public bool EnableAutoUpdate
        {
            get { return _enableAutoUpdate; }
            set
            {
                if (SetProperty(ref _enableAutoUpdate, value))
                {
                    IsDirty = true;
                }
            }
        }
        
        private bool _enableLogReports;
        /// <summary>
        /// Applied to the logger on save, and when true each Save call logs environment details.
        /// </summary>
        public bool EnableLogReports
        {
            get { return _enableLogReports; }
            set
            {
                if (SetProperty(ref _enableLogReports, value))
                {
                    IsDirty = true;
                }
            }
        }

        private bool _enableSilentBugReporting;
        public bool EnableSilentBugReporting
        {
            get { return _enableSilentBugReporting; }
            set
            {
                if (SetProperty(ref _enableSilentBugReporting, value))
                {
                    IsDirty = true;
                }
            }
        }

        private bool _enableScanNotifications;
        public bool EnableScanNotifications
        {
            get { return _enableScanNotifications; }
            set
            {
                if (SetProperty(ref _enableScanNotifications, value))
                {
                    IsDirty = true;
                }
            }
        }

        private bool _enableUninstallProgramNotification;
        /// <summary>
        /// Drives the uninstaller service together with NewServicePopupEnabled; the scheduler's
        /// "monitor" switch toggles this flag.
        /// </summary>
        public bool EnableUninstallProgramNotification
        {
            get { return _enableUninstallProgramNotification; }
            set
            {
                if (SetProperty(ref _enableUninstallProgramNotification, value))
                {
                    IsDirty = true;
                }
            }
        }

        private bool _enableUninstallCleanProgramNotification;
        public bool EnableUninstallCleanProgramNotification
        {
            get { return _enableUninstallCleanProgramNotification; }
            set
            {
                if (SetProperty(ref _enableUninstallCleanProgramNotification, value))
                {
                    IsDirty = true;
                }
            }
        }

        private bool _enableSmartScanNotification;
        public bool EnableSmartScanNotification
        {
            get { return _enableSmartScanNotification; }
            set
            {
                if (SetProperty(ref _enableSmartScanNotification, value))
                {
                    IsDirty = true;
                }
            }
        }

        private bool _enableRightClickShredder;
        /// <summary>
        /// Controls the shredder context menu, which SaveFreeVersionSettings creates or removes.
        /// </summary>
        public bool EnableRightClickShredder
        {
            get { return _enableRightClickShredder; }
            set
            {
                if (SetProperty(ref _enableRightClickShredder, value))
                {
                    IsDirty = true;
                }
            }
        }

        private bool _isCloseAfterRepair;
        public bool IsCloseAfterRepair
        {
            get { return _isCloseAfterRepair; }
            set
            {
                if (SetProperty(ref _isCloseAfterRepair, value))
                {
                    IsDirty = true;
                }
            }
        }

        private bool _isAutoRepairAfterScan;
        public bool IsAutoRepairAfterScan
        {
            get { return _isAutoRepairAfterScan; }
            set
            {
                if (SetProperty(ref _isAutoRepairAfterScan, value))
                {
                    IsDirty = true;
                }
            }
        }

        // For Software Uninstaller

        private Dictionary<ShredType, string> _fileDeleteOptions;
        /// <summary>
        /// Map of file delete choices; its setter notifies without marking dirty.
        /// </summary>
        public Dictionary<ShredType, string> FileDeleteOptions
        {
            get { return _fileDeleteOptions; }
            set
            {
                SetProperty(ref _fileDeleteOptions, value);
            }
        }

        private ShredType _fileDeleteOption;
        /// <summary>
        /// Saved by SaveFreeVersionSettings only.
        /// </summary>
        public ShredType FileDeleteOption
        {
            get { return _fileDeleteOption; }
            set
            {
                if (SetProperty(ref _fileDeleteOption, value))
                {
                    IsDirty = true;
                }
            }
        }

        private Dictionary<MonitoringAction, string> _monitoringActions;
        public Dictionary<MonitoringAction, string> MonitoringActions
        {
            get { return _monitoringActions; }
            set
            {
                SetProperty(ref _monitoringActions, value);
            }
        }

        private MonitoringAction _selectedMonitoringAction;
        /// <summary>
        /// Saved by SaveSchedulerSettings.
        /// </summary>
        public MonitoringAction SelectedMonitoringAction
        {
            get { return _selectedMonitoringAction; }
            set
            {
                if (SetProperty(ref _selectedMonitoringAction, value))
                {
                    IsDirty = true;
                }
            }
        }

        public List<string> SizeUnits { get; set; }

        private string _smartScanCleanUnit;
        /// <summary>
        /// Unit string from SizeUnits, paired with SmartScanCleanSize; both are saved by
        /// SaveSchedulerSettings.
        /// </summary>
        public string SmartScanCleanUnit
        {
            get { return _smartScanCleanUnit; }
            set
            {
                if (SetProperty(ref _smartScanCleanUnit, value))
                {
                    IsDirty = true;
                }
            }
        }

        private double _smartScanCleanSize;
        public double SmartScanCleanSize
        {
            get { return _smartScanCleanSize; }
            set
            {
                if (SetProperty(ref _smartScanCleanSize, value))
                {
                    IsDirty = true;
                }
            }
        }

        private bool _isSmartScanCleanEnabled;
        public bool IsSmartScanCleanEnabled
        {
            get { return _isSmartScanCleanEnabled; }
            set
            {
                if (SetProperty(ref _isSmartScanCleanEnabled, value))
                {
                    IsDirty = true;

                }
            }
        }

        private bool _enableTuneupNotification;
        /// <summary>
        /// Turns the tuneup analyze reminder on or off in SaveFreeVersionSettings, except on the
        /// first run.
        /// </summary>
        public bool EnableTuneupNotification
        {
            get { return _enableTuneupNotification; }
            set
            {
                if (SetProperty(ref _enableTuneupNotification, value))
                {
                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Registry keys excluded from scans, edited in memory and written to settings by
        /// SaveSettings; the selection collection below holds what the user has picked.
        /// </summary>
        public ObservableCollection<string> IgnoredRegistryKeys { get; private set; }
        public ObservableCollection<string> SelectedIgnoredRegistryKeys { get; private set; }

        private DelegateCommand _removeSelectedIgnoredRegistryKeysCommand;
        /// <summary>
        /// Created on first access; its CanExecute is re-raised by the selection's
        /// CollectionChanged handler set in the constructor.
        /// </summary>
        public ICommand RemoveSelectedIgnoredRegistryKeysCommand => _removeSelectedIgnoredRegistryKeysCommand ?? (_removeSelectedIgnoredRegistryKeysCommand = new DelegateCommand(RemoveSelectedIgnoredRegistryKeys, CanRemoveSelectedIgnoredRegistryKeys));

        /// <summary>
        /// Removes each selected key from the list, clears the selection and marks the view model
        /// dirty. The selection is copied with ToArray first so the loop does not enumerate a
        /// collection that may change during removal.
        /// </summary>
        private void RemoveSelectedIgnoredRegistryKeys()
        {
            if (!CanRemoveSelectedIgnoredRegistryKeys()) throw new InvalidOperationException();
            foreach (var key in SelectedIgnoredRegistryKeys.ToArray())
            {
                IgnoredRegistryKeys.Remove(key);
            }
            SelectedIgnoredRegistryKeys.Clear();
            IsDirty = true;
        }

        private bool CanRemoveSelectedIgnoredRegistryKeys()
        {
            return SelectedIgnoredRegistryKeys.Any();
        }

        private DelegateCommand _clearIgnoredRegistryKeysCommand;
        public ICommand ClearIgnoredRegistryKeysCommand => _clearIgnoredRegistryKeysCommand ?? (_clearIgnoredRegistryKeysCommand = new DelegateCommand(ClearIgnoredRegistryKeys, CanClearIgnoredRegistryKeys));

        /// <summary>
        /// Clears the selection before the list so no selected entry refers to a removed item, then
        /// marks the view model dirty.
        /// </summary>
        private void ClearIgnoredRegistryKeys()
        {
            if (!CanClearIgnoredRegistryKeys()) throw new InvalidOperationException();
            SelectedIgnoredRegistryKeys.Clear();
            IgnoredRegistryKeys.Clear();
            IsDirty = true;
        }

        private bool CanClearIgnoredRegistryKeys()
        {
            // Enabled only while there is something to clear.
            return IgnoredRegistryKeys.Any();
        }

        /// <summary>
        /// Same editing model as the registry key list, applied to registry values.
        /// </summary>
        public ObservableCollection<string> IgnoredRegistryValues { get; private set; }
        public ObservableCollection<string> SelectedIgnoredRegistryValues { get; private set; }

        private DelegateCommand _removeSelectedIgnoredRegistryValuesCommand;
        public ICommand RemoveSelectedIgnoredRegistryValuesCommand => _removeSelectedIgnoredRegistryValuesCommand ?? (_removeSelectedIgnoredRegistryValuesCommand = new DelegateCommand(RemoveSelectedIgnoredRegistryValues, CanRemoveSelectedIgnoredRegistryValues));

        private void RemoveSelectedIgnoredRegistryValues()
        {
            if (!CanRemoveSelectedIgnoredRegistryValues()) throw new InvalidOperationException();
            foreach (var key in SelectedIgnoredRegistryValues.ToArray())
            {
                IgnoredRegistryValues.Remove(key);
            }
            SelectedIgnoredRegistryValues.Clear();
            IsDirty = true;
        }

        private bool CanRemoveSelectedIgnoredRegistryValues()
        {
            return SelectedIgnoredRegistryValues.Any();
        }

        private DelegateCommand _clearIgnoredRegistryValuesCommand;
        public ICommand ClearIgnoredRegistryValuesCommand => _clearIgnoredRegistryValuesCommand ?? (_clearIgnoredRegistryValuesCommand = new DelegateCommand(ClearIgnoredRegistryValues, CanClearIgnoredRegistryValues));

        private void ClearIgnoredRegistryValues()
        {
            if (!CanClearIgnoredRegistryValues()) throw new InvalidOperationException();
            SelectedIgnoredRegistryValues.Clear();
            IgnoredRegistryValues.Clear();
            IsDirty = true;
        }

        private bool CanClearIgnoredRegistryValues()
        {
            return IgnoredRegistryValues.Any();
        }

        private string _ignoredKeysInput;
        /// <summary>
        /// Raw text typed for new ignored keys; AddIgnoredKeysCommand re-checks CanExecute on each
        /// change.
        /// </summary>
        public string IgnoredKeysInput
        {
            get { return _ignoredKeysInput; }
            set { SetProperty(ref _ignoredKeysInput, value); }
        }

        public ObservableCollection<string> IgnoredKeys { get; private set; }

        private DelegateCommand _addIgnoredKeysCommand;
        public ICommand AddIgnoredKeysCommand => _addIgnoredKeysCommand ?? (_addIgnoredKeysCommand = new DelegateCommand(AddIgnoredKeys, CanAddIgnoredKeys).ObservesProperty(() => IgnoredKeysInput));

        /// <summary>
        /// Splits the input on spaces, drops empty pieces and case-insensitive duplicates, then
        /// appends the pieces not already in IgnoredKeys, ignoring case. For input "abc ABC def"
        /// with "DEF" already listed, splits are [abc, def], the new items are [abc], and an alert
        /// says 1 item was skipped. If nothing is new a different alert says so. The view model is
        /// marked dirty in every case, and the input text is left as it is.
        /// </summary>
        private async void AddIgnoredKeys()
        {
            if (!CanAddIgnoredKeys()) throw new InvalidOperationException();

            // Distinct keeps the first spelling of each case-insensitive duplicate.
            var splits = _ignoredKeysInput.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.InvariantCultureIgnoreCase).ToList();
            var newSplits = splits.Except(IgnoredKeys, StringComparer.InvariantCultureIgnoreCase).ToList();

            if (newSplits.Count() > 0)
            {
                IgnoredKeys.AddRange(newSplits);

                if (splits.Count() - newSplits.Count() > 0)
                {
                    await _userInteractionService.ShowAlertAsync($"Some of the matches you entered ({splits.Count() - newSplits.Count()} items) were not added because they are already in the list.", "Information");
                }
            }
            else
            {
                await _userInteractionService.ShowAlertAsync("All the matches you entered are already in the list.", "Information");
            }

            IsDirty = true;
        }

        /// <summary>
        /// Enabled for any non-empty input; input made only of spaces yields no pieces and leads to
        /// the all-present alert.
        /// </summary>
        private bool CanAddIgnoredKeys()
        {
            return !string.IsNullOrEmpty(_ignoredKeysInput);
        }

        public ObservableCollection<string> SelectedIgnoredKeys { get; set; }

        private DelegateCommand _removeSelectedIgnoredKeysCommand;
        public ICommand RemoveSelectedIgnoredKeysCommand => _removeSelectedIgnoredKeysCommand ?? (_removeSelectedIgnoredKeysCommand = new DelegateCommand(RemoveSelectedIgnoredKeys, CanRemoveSelectedIgnoredKeys));

        /// <summary>
        /// Removes the selected keys through a snapshot, then clears the selection and marks the
        /// view model dirty.
        /// </summary>
        private void RemoveSelectedIgnoredKeys()
        {
            if (!CanRemoveSelectedIgnoredKeys()) throw new InvalidOperationException();
            foreach (var key in SelectedIgnoredKeys.ToArray())
            {
                IgnoredKeys.Remove(key);
            }
            SelectedIgnoredKeys.Clear();
            IsDirty = true;
        }

        private bool CanRemoveSelectedIgnoredKeys()
        {
            return SelectedIgnoredKeys.Any();
        }

        private DelegateCommand _clearIgnoredKeysCommand;
        public ICommand ClearIgnoredKeysCommand => _clearIgnoredKeysCommand ?? (_clearIgnoredKeysCommand = new DelegateCommand(ClearIgnoredKeys, CanClearIgnoredKeys));

        private void ClearIgnoredKeys()
        {
            if (!CanClearIgnoredKeys()) throw new InvalidOperationException();
            SelectedIgnoredKeys.Clear();
            IgnoredKeys.Clear();
            IsDirty = true;
        }

        private bool CanClearIgnoredKeys()
        {
            return IgnoredKeys.Any();
        }

        /// <summary>
        /// Combined display list of ignored registry keys, files, folders and cookies, each tagged
        /// by Type; the add and delete commands persist changes at once rather than through Save.
        /// </summary>
        private ObservableCollection<IgnoredItemViewModel> _ignoredItems;
        public ObservableCollection<IgnoredItemViewModel> IgnoredItems
        {
            get { return _ignoredItems; }
            set { SetProperty(ref _ignoredItems, value);  }
        }

        private ObservableCollection<IgnoredItemViewModel> _selectedIgnoredItems;
        /// <summary>
        /// Swapping the selection collection moves the CollectionChanged handler from the old
        /// instance to the new one, so the remove command tracks the current collection.
        /// </summary>
        public ObservableCollection<IgnoredItemViewModel> SelectedIgnoredItems
        {
            get { return _selectedIgnoredItems; }
            set
            {
                if (_selectedIgnoredItems != null)
                {
                    _selectedIgnoredItems.CollectionChanged -= _selectedIgnoredItems_CollectionChanged;
                }

                SetProperty(ref _selectedIgnoredItems, value);

                if (_selectedIgnoredItems != null)
                {
                    _selectedIgnoredItems.CollectionChanged += _selectedIgnoredItems_CollectionChanged;
                }
            }
        }

        /// <summary>
        /// Re-evaluates whether the remove-items command is enabled whenever the selection changes.
        /// </summary>
        private void _selectedIgnoredItems_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            _removeIgnoredItemsCommand.RaiseCanExecuteChanged();
        }

        private DelegateCommand _chooseIgnoredFileCommand;
        public ICommand ChooseIgnoredFileCommand => _chooseIgnoredFileCommand ?? (_chooseIgnoredFileCommand = new DelegateCommand(ChooseIgnoredFile, CanChooseIgnoredFile));

        private DelegateCommand _setExcludedCookieCommand;
        public ICommand SetExcludedCookieCommand => _setExcludedCookieCommand ?? (_setExcludedCookieCommand = new DelegateCommand(SetExcludedCookie, CanSetExcludedCookie));

        private bool CanSetExcludedCookie()
        {
            return true;
        }

        /// <summary>
        /// Asks for cookie domains and records each one twice: trimmed and lower-cased in the
        /// exclusion service, and as typed in IgnoredItems. For example " AbC " is stored as "abc"
        /// but listed as " AbC "; deletion trims and lowers the listed path, so it still finds
        /// "abc". No duplicate check is made and no settings save is called here.
        /// </summary>
        private void SetExcludedCookie()
        {
            var keys = AddIgnoredKeysMessageBox.ChooseIgnoredKeys("Exclude Cookie Domain","Enter the cookie domain to exclude from scan:");

            if (keys != null)
            {                
                foreach (var key in keys)
                {                  
                    _cookieExclusionListService.ExcludedCookies.Add(key.Trim().ToLower());
                    IgnoredItems.Add(new IgnoredItemViewModel() { Type = "Cookie", Path = key });
                }
            }
        }

        /// <summary>
        /// Adds the picked files whose paths are not already listed under any type, compared
        /// case-insensitively, then rewrites the stored ignored-files setting from every File and
        /// Folder item. The rewrite also runs when the picker returns null.
        /// </summary>
        private async void ChooseIgnoredFile()
        {
            var files = await _interactionService.GetUserSelectedFilesAsync(true);
            if (files != null)
            {
                foreach (var file in files)
                {
                    if (!IgnoredItems.Any(f => f.Path.ToLower() == file.ToLower()))
                        IgnoredItems.Add(new IgnoredItemViewModel() { Type = "File", Path = file });
                }
            }
            // The stored list is cleared and written in full, so after this call it mirrors the
            // File and Folder entries in IgnoredItems.
            RegistryUtils.ClearIgnoredFilesSettings();
            RegistryUtils.SaveIgnoredFilesSettings(IgnoredItems.Where(s => s.Type == "File" || s.Type == "Folder").Select(s => s.Path).ToList());
        }

        private bool CanChooseIgnoredFile()
        {
            return true;
        }

        private DelegateCommand _chooseIgnoredFolderCommand;
        public ICommand ChooseIgnoredFolderCommand => _chooseIgnoredFolderCommand ?? (_chooseIgnoredFolderCommand = new DelegateCommand(ChooseIgnoredFolder, CanChooseIgnoredFolder));

        /// <summary>
        /// Uses the Windows Forms folder dialog, adds the chosen folder unless its path is already
        /// listed (ignoring case), and rewrites the stored file and folder list as
        /// ChooseIgnoredFile does; cancelling the dialog still rewrites the list.
        /// </summary>
        private async void ChooseIgnoredFolder()
        {
            using (var folderDialog = new FolderBrowserDialog())
            {
                folderDialog.Description = "Choose folders to ignore during scan!";
                folderDialog.ShowNewFolderButton = true;

                var result = folderDialog.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    string folderPath = folderDialog.SelectedPath;
                    if (!IgnoredItems.Any(f => f.Path.ToLower() == folderPath.ToLower()))
                        IgnoredItems.Add(new IgnoredItemViewModel() { Type = "Folder", Path = folderPath });
                }
            }
            RegistryUtils.ClearIgnoredFilesSettings();
            RegistryUtils.SaveIgnoredFilesSettings(IgnoredItems.Where(s => s.Type == "File" || s.Type == "Folder").Select(s => s.Path).ToList());
        }

        private bool CanChooseIgnoredFolder()
        {
            return true;
        }

        private DelegateCommand _chooseIgnoredKeysCommand;
        public ICommand ChooseIgnoredKeysCommand => _chooseIgnoredKeysCommand ?? (_chooseIgnoredKeysCommand = new DelegateCommand(ChooseIgnoredKeys, CanChooseIgnoredKeys));

        /// <summary>
        /// Prompts for registry keys, adds those not already listed (paths compared ignoring case
        /// across all types), then stores every Registry Key item in the IgnoredKeys setting and
        /// awaits the settings save.
        /// </summary>
        private async void ChooseIgnoredKeys()
        {
            var keys = AddIgnoredKeysMessageBox.ChooseIgnoredKeys();

            if (keys != null)
            {              
                foreach (var key in keys)
                {                  
                    if (!IgnoredItems.Any(f => f.Path.ToLower() == key.ToLower()))
                        IgnoredItems.Add(new IgnoredItemViewModel() { Type = "Registry Key", Path = key });
                }
            }
            _applicationSettings.IgnoredKeys = IgnoredItems.Where(i => i.Type == "Registry Key").Select(i => i.Path).ToList();
            await _applicationSettings.Save();
        }

        private bool CanChooseIgnoredKeys()
        {
            return true;
        }

        private DelegateCommand _removeIgnoredItemsCommand;
        public ICommand RemoveIgnoredItemsCommand => _removeIgnoredItemsCommand ?? (_removeIgnoredItemsCommand = new DelegateCommand(DeleteIgnoredItemsCommand, CanDeleteIgnoredItemsCommand));

        /// <summary>
        /// Takes a snapshot of the selection, clears the selection, and removes each item from
        /// IgnoredItems and, for cookies, its trimmed lower-case form from the exclusion service.
        /// It then rewrites the stored file and folder list and the IgnoredKeys setting from what
        /// remains and saves settings. Clearing the selection also re-raises CanExecute, which
        /// disables the command until something new is selected.
        /// </summary>
        private async void DeleteIgnoredItemsCommand()
        {
            var selIgnoredItems = SelectedIgnoredItems.ToList();
            SelectedIgnoredItems.Clear();
            foreach (var ignoredItemVM in selIgnoredItems)
            {
                IgnoredItems.Remove(ignoredItemVM);
                if (ignoredItemVM.Type == "Cookie")
                {
                    _cookieExclusionListService.ExcludedCookies.Remove(ignoredItemVM.Path.Trim().ToLower());
                }
            }
            RegistryUtils.ClearIgnoredFilesSettings();
            RegistryUtils.SaveIgnoredFilesSettings(IgnoredItems.Where(s => s.Type == "File" || s.Type == "Folder").Select(s => s.Path).ToList());
            _applicationSettings.IgnoredKeys = IgnoredItems.Where(i => i.Type == "Registry Key").Select(i => i.Path).ToList();
            await _applicationSettings.Save();
        }

        /// <summary>
        /// Enabled while at least one ignored item is selected.
        /// </summary>
        private bool CanDeleteIgnoredItemsCommand()
        {
            return SelectedIgnoredItems.Any();
        }

        /// <summary>
        /// Pass-through statistics with no backing fields; RefreshScanStats raises their change
        /// notifications after the engine refreshes.
        /// </summary>
        public DateTime? LastScanTime => _statisticsEngine.LastScanTime;

        public int ErrorsToDate => _statisticsEngine.ErrorsToDate;

        public int ErrorsClearedToDate => _statisticsEngine.ErrorsClearedToDate;

        public int TotalScans => _statisticsEngine.TotalScans;

        public ObservableCollection<StatisticsModel> Statistics => _statisticsEngine.Statistics;

        private ICollectionView _statisticsView;
        /// <summary>
        /// Created on first read as the default collection view of Statistics, sorted by SortIndex
        /// and grouped by Category. WPF keeps one shared default view per collection, so this
        /// sorting and grouping also apply to other bindings to the same collection.
        /// </summary>
        public ICollectionView StatisticsView
        {
            get
            {
                if (_statisticsView == null)
                {
                    _statisticsView = CollectionViewSource.GetDefaultView(Statistics);
                    _statisticsView.SortDescriptions.Add(new SortDescription("SortIndex", ListSortDirection.Ascending));
                    _statisticsView.GroupDescriptions.Add(new PropertyGroupDescription("Category"));
                }

                return _statisticsView;
            }
        }

        private DelegateCommand _refreshScanStatsCommand;
        public ICommand RefreshScanStatsCmd => _refreshScanStatsCommand ?? (_refreshScanStatsCommand = new DelegateCommand(async () => { await RefreshScanStats(); }, CanRefreshScanStats));

        /// <summary>
        /// Awaits the engine refresh, then notifies bindings for each pass-through property, since
        /// none of them raise changes themselves.
        /// </summary>
        private async Task RefreshScanStats()
        {
            if (!CanRefreshScanStats()) throw new InvalidOperationException();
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

        private DelegateCommand _exportCleanHistoryCommand;
        public ICommand ExportCleanHistoryCommand => _exportCleanHistoryCommand ?? (_exportCleanHistoryCommand = new DelegateCommand(async () => { await ExecuteExportCleanHistoryCommand(); }, CanExecuteExportCleanHistoryCommand));

        /// <summary>
        /// Asks for a save path and does nothing if the user cancels with null. On a worker thread
        /// it builds a text report of the clean history grouped by scan and writes it; the UI
        /// thread then shows a confirmation and tries to open the file.
        /// </summary>
        private async Task ExecuteExportCleanHistoryCommand()
        {
            string reportFilePath = await _interactionService.GetSaveFilePathAsync();
            if (reportFilePath != null)
            {
                await Task.Run(() =>
                {
                    // Groups are ordered by their first item's TimeStamp; GroupBy keeps the
                    // repository's order for items within each group.
                    var historyGroups = _cleanHistroyRepository.GetCleanHistory().GroupBy(i => i.ScanId).OrderBy(g => g.FirstOrDefault().TimeStamp);
                    var report = new System.Text.StringBuilder();
                    
                    foreach (var historyGroup in historyGroups)
                    {
                        // Each scan starts with a header line showing its first item's time stamp.
                        report.AppendFormat("=============== SCAN {0} ===============", historyGroup.FirstOrDefault().TimeStamp);
                        report.AppendLine();

                        foreach (var historyItem in historyGroup)
                        {
                            // Each line reads [TypeName] [TimeStamp] [RootCategory] [Category] >
                            // Name, with an empty or null category shown as Empty, so an item
                            // without a root category gives [TypeName] [TimeStamp] [Empty]
                            // [Category] > Name.
                            report.AppendFormat("[{0}] [{1}] [{2}] [{3}] > {4}", Enum.GetName(typeof(ScanCleanHistoryItemType), historyItem.Type), 
                                historyItem.TimeStamp, string.IsNullOrEmpty(historyItem.RootCategory) ? "Empty": historyItem.RootCategory,
                                string.IsNullOrEmpty(historyItem.Category) ? "Empty" : historyItem.Category, historyItem.Name);
                            report.AppendLine();
                        }
                        // Two line feeds separate scans; these are literal \n characters, unlike
                        // the platform newline that AppendLine writes.
                        report.Append("\n\n");
                    }
                    // Creates the file or overwrites any existing file at the chosen path.
                    System.IO.File.WriteAllText(reportFilePath, report.ToString());

                    // Dialogs must run on the UI thread, so the confirmation goes through the
                    // dispatcher; a failure to open the report with its default program is
                    // ignored.
                    Application.Current.Dispatcher.Invoke(() => {
                        FennolinMessageBox.ShowDialog("Report Exported", "Clean history report has been saved.", "", FennoLinMessageBoxType.OK, "OK", false, false, "", null, 600, 265,
                            TextAlignment.Center, "Cancel");
                        try
                        {
                            Process.Start(reportFilePath);
                        }
                        catch (Exception) { }
                    });
                });
            }
        }

        private bool CanExecuteExportCleanHistoryCommand()
        {
            return true;
        }

        private IAboutViewModel _about;
        public IAboutViewModel About
        {
            get { return _about; }
            set { SetProperty(ref _about, value); }
        }

        private IContactViewModel _help;
        public IContactViewModel Help
        {
            get { return _help; }
            set { SetProperty(ref _help, value); }
        }

        private AppUpdateMainViewModel _update;
        /// <summary>
        /// Nested update view model; its UpdateSettingsViewModel dirty flag feeds CanSaveScheduler
        /// and the PropertyChanged handler below.
        /// </summary>
        public AppUpdateMainViewModel Update
        {
            get { return _update; }
            set { SetProperty(ref _update, value); }
        }

        private bool _updateSelected;
        public bool UpdateSelected
        {
            get { return _updateSelected; }
            set { SetProperty(ref _updateSelected, value); }
        }

        private ISubscriptionViewModel subscription;
        public ISubscriptionViewModel Subscription
        {
            get { return subscription; }
            set { SetProperty(ref subscription, value); }
        }

        private IRegisterViewModel _registerVM;
        /// <summary>
        /// Resolved from the container on first read and cached afterwards.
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

        /// <summary>
        /// Only an IsDirty notification from the nested update settings view model starts a silent
        /// scheduler save; other property names are ignored.
        /// </summary>
        private void UpdateSettingsViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsDirty") 
            {
                Task.Run(() => { SaveScheduler(true); });
            }
        }

        public ICommand ToggleSelectedTabCommand => _toggleSelectedTabCommand ?? (_toggleSelectedTabCommand = new DelegateCommand<string>(ExecuteToggleSelectedTabCommand));
        private DelegateCommand<string> _toggleSelectedTabCommand;

        /// <summary>
        /// Clears all ten tab flags, then sets the one named by prop; an unknown name leaves every
        /// tab unselected.
        /// </summary>
        private void ExecuteToggleSelectedTabCommand(string prop)
        {
            UpdateSelected = false; SchedulerSelected = false; SettingsSelected = false; RegistryBackupSelected = false;
            IgnoredObjectsSelected = false; HistorySelected = false; AboutSelected = false; HelpSelected = false;
            SubscriptionsSelected = false; UpgradeSelected = false; 
            switch(prop)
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

        public ICommand UpgradeCommand => _upgradeCommand ?? (_upgradeCommand = new DelegateCommand(ExecuteUpgradeCommand));
        private DelegateCommand _upgradeCommand;
        /// <summary>
        /// Asks the shell view model, resolved from the container, to switch to its update tab.
        /// </summary>
        private void ExecuteUpgradeCommand()
        {
            IContainer container = ServiceLocator.Current.GetInstance<IContainer>();
            var shellViewModel = container.Resolve<IShellViewModel>();
            shellViewModel.IsUpdateTabSelected = true;
        }


        public ICommand ToggleScheduler => _toggleScheduler ?? (_toggleScheduler = new DelegateCommand<string>(ExecuteToggleScheduler));
        private DelegateCommand<string> _toggleScheduler;

        /// <summary>
        /// Flips one scheduler switch by key, then refreshes all summaries and starts a silent
        /// scheduler save. The "update" key asks for confirmation only when turning updates off:
        /// the OK button labelled Yes keeps them, and only Cancel, labelled Disable Updates, turns
        /// them off. An unknown key changes nothing but still refreshes and saves.
        /// </summary>
        private void ExecuteToggleScheduler(string prop)
        {
            switch (prop)
            {
                case "scheduler":
                    IsScanSchedulingEnabled = !IsScanSchedulingEnabled; break;
                case "update":
                    if (EnableAutoUpdate)
                    {
                        var mres = FennolinMessageBox.ShowDialog("Real Time Updates", "Real time updates downloads the latest DraleRel features, bug fixes and daily spyware updates automatically",
                                "Do you want to keep real time updates enabled?", FennoLinMessageBoxType.OKCancel, "Yes", false, false, "", null, 600, 265,
                                TextAlignment.Center, "Disable Updates", "(Recommended)");

                        if (mres != FennoLinMessageBoxResult.Cancel) break;
                        EnableAutoUpdate = !EnableAutoUpdate;
                    }
                    else
                        EnableAutoUpdate = !EnableAutoUpdate;
                    break;
                case "tuneup":
                    IsTuneupSchedulingEnabled = !IsTuneupSchedulingEnabled; break;
                case "monitor":
                    EnableUninstallProgramNotification = !EnableUninstallProgramNotification; break;
                // Matches the literal key "sherd", so callers must pass that spelling.
                case "sherd":
                    IsShredSchedulingEnabled = !IsShredSchedulingEnabled; break;
                case "services":
                    NewServicePopupEnabled = !NewServicePopupEnabled; break;
            }

            OnPropertyChanged(nameof(SchedulerScanString));
            OnPropertyChanged(nameof(SchedulerUpdateString));
            OnPropertyChanged(nameof(SchedulerTuneupString));
            OnPropertyChanged(nameof(SchedulerShredString));
            OnPropertyChanged(nameof(SchedulerUninstallString));
            OnPropertyChanged(nameof(SchedulerServicesString));

            // The save runs on a thread-pool thread without being awaited and writes all scheduler
            // settings, not only the one toggled.
            Task.Run(() => { SaveScheduler(true); });
        }

        /// <summary>
        /// Empty when scan scheduling is off; otherwise interval 1 at hour 9, minute 5, PM gives "
        /// - Every 1 day at 9:05 PM", and interval 3 gives "days". The minute is padded to two
        /// digits, the hour is not.
        /// </summary>
        public string SchedulerScanString
        {
            get
            {
                if (!_isScanSchedulingEnabled) return "";
                return String.Format(" - Every {0} {1} at {2}:{3:00} {4}", AutoScanDaysInterval, AutoScanDaysInterval == 1 ? "day" : "days",
                    SelectedScanHour, SelectedScanMinute, SelectedScanAMPM);
            }
        }

        /// <summary>
        /// A fixed label while auto update is enabled, empty otherwise.
        /// </summary>
        public string SchedulerUpdateString
        {
            get
            {
                if (!EnableAutoUpdate) return "";
                else return " - Automatic Software and Spyware ";
            }
        }

        public string SchedulerTuneupString
        {
            get
            {
                if (!_isTuneupSchedulingEnabled) return "";
                return String.Format(" - Every {0} {1} at {2}:{3:00} {4}", AutoTuneupDaysInterval, AutoTuneupDaysInterval == 1 ? "day" : "days",
                    SelectedTuneupHour, SelectedTuneupMinute, SelectedTuneupAMPM);
            }
        }

        /// <summary>
        /// Same format as the scan summary, built from the shred fields.
        /// </summary>
        public string SchedulerShredString
        {
            get
            {
                if (!_isShredSchedulingEnabled) return "";
                return String.Format(" - Every {0} {1} at {2}:{3:00} {4}", AutoShredDaysInterval, AutoShredDaysInterval == 1 ? "day" : "days",
                    SelectedShredHour, SelectedShredMinute, SelectedShredAMPM);
            }
        }

        public string SchedulerUninstallString
        {
            get
            {
                return "";
            }
        }

        public string SchedulerServicesString
        {
            get
            {
                return "";
            }
        }

        
    }
}
