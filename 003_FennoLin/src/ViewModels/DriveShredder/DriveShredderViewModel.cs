/*
 * Drives the secure-wipe screen through three panels: options, progress and results. Transitions
 * set the IsOptionsSelected, IsProgressSelected and IsResultsSelected flags, and the code sets
 * exactly one of them true at a time. The constructor builds the drive list and the pass-count and
 * operation choices, and subscribes to the shred service's progress event. Starting a run clears
 * old results and, for unactivated users, runs a junk, registry and outdated-software scan and
 * publishes its counts. It then hands the selected drives to the shred service under one
 * cancellation token, which the cancel command also uses. Progress events update the bound
 * properties and the list of finished drives. Auto and popup modes preset the options before
 * starting.
 */
using Autofac;
using Microsoft.Practices.ServiceLocation;
using Microsoft.Win32;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Services;
using Services.AppScanner;
using Services.Definitions;
using Services.DriveShredder;
using Services.Interfaces;
using Services.Interfaces.AppScanner;
using Services.Interfaces.DriveShredder;
using Services.Interfaces.HardwareMonitor;
using Services.Interfaces.SoftwareUpdater;
using Services.Models;
using Services.Models.Antispyware;
using Services.Settings;
using Services.Utils;
using SharpRaven.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using FennoLin.Events;
using FennoLin.Models;
using FennoLin.Views;
using Path = System.IO.Path;
using ServiceStatus = System.ServiceProcess.ServiceControllerStatus;
using Timer = System.Timers.Timer;
using FennoLin.Utils;

namespace FennoLin.ViewModels.DriveShredder
{
    public class DriveShredderViewModel : BindableBase
    {
        private bool _isResultsSelected;
        private bool _isProgressSelected;
        /// <summary>
        /// Backing field for IsOptionsSelected; the options panel starts shown because the
        /// constructor sets it true.
        /// </summary>
        private bool _isOptionsSeleccted;
        /// <summary>
        /// Shown while a run is active; ExecuteStartShreddingCommand switches it to "Analyzing"
        /// during the pre-shred scan and back afterwards.
        /// </summary>
        private string _currentStatusLabel = "Shredding drive";

        private ShredOperation _shredOperationType;
        private Dictionary<ShredOperation, string> _shredOperationTypes;
        private ShredType _fileDeleteOption;
        private List<DriveForShredViewModel> _drives;
        private ObservableCollection<string> _shreddedDrives;
        private ObservableCollection<string> _nonShreddedDrives;
        private Dictionary<ShredType, string> _fileDeleteOptions;
        private string _eta;
        private int _totalDrives;
        private int _currentDrive;
        private double _stageProgress;
        private string _stage;
        private string _fileOrMessage;
        private string _currentDriveLabel;
        private bool _isCancellationInProgress;
        private IEventAggregator _eventAggregator;
        private IDriveShredderService _driveShredderService;
        private ISoftwareUpdaterService _softwareUpdaterService;
        /// <summary>
        /// Created fresh for each run and shared by ScanAsync, the shred service call and
        /// ExecuteCancelShreddingCommand, so one Cancel stops whichever stage is running.
        /// </summary>
        private CancellationTokenSource _ctsScan;
        private bool _isNoShredLabelVisible;
        private bool _isNoCanceledShredLabelVisible;
        private bool _isActivated;
        /// <summary>
        /// These three counts are zeroed and refilled by ScanAsync, then read once into the
        /// ShreddingScanResultEvent payload.
        /// </summary>
        private long _registryIssues;
        private long _junkFiles;
        private long _vulnerableSoftware;

        public DriveShredderViewModel(IDriveShredderService driveShredderService, IHardwareMonitorService hardwareMonitorService, IEventAggregator eventAggregator, ISoftwareUpdaterService softwareUpdaterService)
        {
            ShreddedDrives = new ObservableCollection<string>();
            NonShreddedDrives = new ObservableCollection<string>();

            // Root of the Windows system folder's path, for example "C:\", used to flag the system
            // drive.
            string systemDriveRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));

            Drives = PCUtils.GetDrivesForShredding()
                .Select(d => new DriveForShredViewModel(d, this))
                .ToList();

            Drives.ForEach(d =>
            {
                // The service is given the drive identifier with a colon appended.
                d.IsSSD = hardwareMonitorService.IsDriveSSD(d.Drive + ":");
                // A drive counts as the system drive when its first path equals the system root,
                // for example both "C:\".
                d.IsSystem = d.Paths[0] == systemDriveRoot;
            });

            _fileDeleteOptions = new Dictionary<ShredType, string>();
            _fileDeleteOptions.Add(ShredType.Overwrite3, "3 Overwrites");
            _fileDeleteOptions.Add(ShredType.Overwrite7, "7 Overwrites");
            _fileDeleteOptions.Add(ShredType.Overwrite35, "35 Overwrites");
            // Three passes is the default pass count.
            FileDeleteOption = ShredType.Overwrite3;

            _shredOperationTypes = new Dictionary<ShredOperation, string>();
            _shredOperationTypes.Add(ShredOperation.ShredEmptySpaceOnly, "Shred empty space only");
            // This check runs once, against the selection state the drive view models have at
            // construction time. The full-drive choice is offered only if no selected drive is the
            // system drive.
            if (!Drives.Any(d => d.IsSelected && d.IsSystem))
                _shredOperationTypes.Add(ShredOperation.ShredFullDrive, "Shred full drive");

            // Free-space-only is the default and the only choice that is always offered.
            ShredOperationType = ShredOperation.ShredEmptySpaceOnly;

            IsOptionsSelected = true;
            _driveShredderService = driveShredderService;
            // Every progress report from the service goes to DriveShredderProgressUpdated, which
            // feeds the progress panel and the finished-drive list.
            _driveShredderService.DriveShredderProgressUpdated += DriveShredderProgressUpdated;

            _eventAggregator = eventAggregator;
            _softwareUpdaterService = softwareUpdaterService;

            SubscriptionUtils subscriptionUtils = new SubscriptionUtils();
            // Only a RegisteredPaid response skips the pre-shred scan in ExecuteStartShreddingCommand.
            IsActivated = subscriptionUtils.getRegistrationStatus("", false) == RegistrationResponseTypes.RegisteredPaid;
        }

        #region Properties

        public List<DriveForShredViewModel> Drives
        {
            get => _drives;
            private set => SetProperty(ref _drives, value);
        }

        public ObservableCollection<string> ShreddedDrives
        {
            get => _shreddedDrives;
            set => SetProperty(ref _shreddedDrives, value);
        }

        public ObservableCollection<string> NonShreddedDrives
        {
            get => _nonShreddedDrives;
            set => SetProperty(ref _nonShreddedDrives, value);
        }
        public Dictionary<ShredType, string> FileDeleteOptions
        {
            get { return _fileDeleteOptions; }
            set { SetProperty(ref _fileDeleteOptions, value); }
        }

        public ShredType FileDeleteOption
        {
            get { return _fileDeleteOption; }
            set { SetProperty(ref _fileDeleteOption, value); }
        }

        public ShredOperation ShredOperationType
        {
            get { return _shredOperationType; }
            set { SetProperty(ref _shredOperationType, value); }
        }

        public Dictionary<ShredOperation, string> ShredOperationTypes
        {
            get { return _shredOperationTypes; }
            set { SetProperty(ref _shredOperationTypes, value); }
        }

        public bool IsOptionsSelected
        {
            get { return _isOptionsSeleccted; }
            set { SetProperty(ref _isOptionsSeleccted, value); }
        }

        public bool IsProgressSelected
        {
            get { return _isProgressSelected; }
            set { SetProperty(ref _isProgressSelected, value); }
        }

        public bool IsResultsSelected
        {
            get { return _isResultsSelected; }
            set { SetProperty(ref _isResultsSelected, value); }
        }

        public int CurrentDrive
        {
            get { return _currentDrive; }
            set { SetProperty(ref _currentDrive, value); }
        }

        public int TotalDrives
        {
            get { return _totalDrives; }
            set { SetProperty(ref _totalDrives, value); }
        }

        public double StageProgress
        {
            get { return _stageProgress; }
            set { SetProperty(ref _stageProgress, value); }
        }

        public string Stage
        {
            get { return _stage; }
            set { SetProperty(ref _stage, value); }
        }

        public string FileOrMessage
        {
            get { return _fileOrMessage; }
            set { SetProperty(ref _fileOrMessage, value); }
        }

        public string CurrentDriveLabel
        {
            get { return _currentDriveLabel; }
            set { SetProperty(ref _currentDriveLabel, value); }
        }

        public string CurrentStatusLabel
        {
            get { return _currentStatusLabel; }
            set { SetProperty(ref _currentStatusLabel, value); }
        }

        public string ETA
        {
            get { return _eta; }
            set { SetProperty(ref _eta, value); }
        }

        public bool IsCancellationInProgress
        {
            get { return _isCancellationInProgress; }
            set { SetProperty(ref _isCancellationInProgress, value); }
        }

        public bool IsNoShredLabelVisible
        {
            get { return _isNoShredLabelVisible; }
            set { SetProperty(ref _isNoShredLabelVisible, value); }
        }

        public bool IsNoCanceledShredLabelVisible
        {
            get { return _isNoCanceledShredLabelVisible; }
            set { SetProperty(ref _isNoCanceledShredLabelVisible, value); }
        }

        /// <summary>
        /// Plain properties with no change notification; set by the caller and read, then reset, by
        /// ExecuteAutoShredCommand.
        /// </summary>
        public Boolean IsAutoShred { get; set; }
        public Boolean IsPopupShredding { get; set; }
        public bool IsActivated
        {
            get { return _isActivated; }
            set { SetProperty(ref _isActivated, value); }
        }
        #endregion

        #region StartShreddingCommand

        private DelegateCommand _startShreddingCommand;
        /// <summary>
        /// Created lazily on first access; its CanExecute is only re-evaluated when
        /// RaiseCanExecuteChanged is called, as ExecuteAutoShredCommand does.
        /// </summary>
        public DelegateCommand StartShreddingCommand =>
            _startShreddingCommand ?? (_startShreddingCommand = new DelegateCommand(ExecuteStartShreddingCommand, CanExecuteStartShreddingCommand));

        /// <summary>
        /// async void, so Execute returns to the caller at the first await while the scan and the
        /// shred go on.
        /// </summary>
        private async void ExecuteStartShreddingCommand()
        {
            // The confirmation dialog appears only for a full-drive shred. The run continues only
            // when the user confirms (OK); any other result returns before any state changes.
            if (_shredOperationType == ShredOperation.ShredFullDrive &&
               FennolinMessageBox.ShowDialog(
                        "Start Shredding",
                        "This action will completely shred all items on the drive selected and nothing will be recoverable.",
                        "Do you want to start shredding?",
                        FennoLinMessageBoxType.OKCancel,
                        "Shred Drive", false, false, "", null, 600, 265, System.Windows.TextAlignment.Center,
                        "Cancel") != FennoLinMessageBoxResult.OK)
            {
                return;
            }

            // The idle flag stays false for the whole run and is set back to true at the end or by
            // the cancel command.
            Constants.APP_IDLE = false;

            // A new token source per run means a cancel from an earlier run does not affect this
            // one.
            _ctsScan = new CancellationTokenSource();

            ShreddedDrives.Clear();
            NonShreddedDrives.Clear();
            // "-" stays shown until the first progress event that carries an estimate.
            ETA = "-";

            IsOptionsSelected = false;
            IsProgressSelected = true;
            // Both "nothing shredded" labels start visible. The progress handler hides the first
            // when a drive finishes, and the cancel command recomputes the second.
            IsNoShredLabelVisible = true;
            IsNoCanceledShredLabelVisible = true;


            // Only unactivated users get the scan. Any cancellation or failure inside it is
            // swallowed, so the counts gathered so far are still published and shredding still
            // starts.
            if (!IsActivated)
            {
                CurrentStatusLabel = "Analyzing";
                try
                {
                    await ScanAsync(_ctsScan.Token);
                }
                catch (OperationCanceledException)
                {

                }
                catch (Exception)
                {

                }
                // Because ScanAsync zeroes the counts first and fills them stage by stage, a scan
                // that stops early publishes partial totals. For example, if it stops after the
                // update check, the payload has a vulnerable-software count while the other counts
                // stay at 0.
                ScanResultPayload scanResult = new ScanResultPayload()
                {
                    RegistryIssues = _registryIssues,
                    JunkFiles = _junkFiles,
                    VulnerableSoftware = _vulnerableSoftware
                };

                _eventAggregator.GetEvent<ShreddingScanResultEvent>().Publish(scanResult);
            }
            CurrentStatusLabel = "Shredding drive";
            StageProgress = 0;
            // Only the DriveInfo of drives whose IsSelected is true is passed, along with the
            // chosen operation and pass count. The await returns when the service finishes or is
            // cancelled through the shared token.
            await _driveShredderService.StartDriveShredding(Drives.Where(d => d.IsSelected).Select(d => d.DriveInfo).ToList(), ShredOperationType, FileDeleteOption, _ctsScan.Token);

            // The results panel is shown once the service call returns, whether it completed or
            // was cancelled.
            IsProgressSelected = false;
            IsResultsSelected = true;

            Constants.APP_IDLE = true;
        }

        private bool CanExecuteStartShreddingCommand()
        {
            // The start button is enabled only while at least one drive is selected.
            return Drives.Any(d => d.IsSelected);
        }

        #endregion

        #region OpenUrlCommand

        public ICommand OpenUrlCommand => _openUrlCommand ?? (_openUrlCommand = new DelegateCommand<string>(ExecuteOpenUrlCommand, CanExecuteOpenUrlCommand));

        private bool CanExecuteOpenUrlCommand(string arg)
        {
            return true;
        }

        /// <summary>
        /// Only the "final_shredding" parameter maps to a link; any other value passes the initial
        /// value on unchanged.
        /// </summary>
        private void ExecuteOpenUrlCommand(string param)
        {
            string downloadUrl = "";
            bool openInBrowser = true;
            if (param == "final_shredding")
            {
                downloadUrl = "https://vendor.example/claim-25-off/";
            }
            ProcessUtils.StartDownloadBrowser(downloadUrl, "Please go to " + downloadUrl, openInBrowser);
        }

        #endregion

        #region CancelShreddingCommand

        private DelegateCommand _cancelShreddingCommand;
        private DelegateCommand<string> _openUrlCommand;

        public DelegateCommand CancelShreddingCommand =>
            _cancelShreddingCommand ?? (_cancelShreddingCommand = new DelegateCommand(ExecuteCancelShreddingCommand, CanExecuteCancelShreddingCommand));

        /// <summary>
        /// Switches to the results panel at once. IsCancellationInProgress disables the Done button
        /// until the service confirms the cancel, and the two RaiseCanExecuteChanged calls make the
        /// button pick up each change.
        /// </summary>
        private async void ExecuteCancelShreddingCommand()
        {
            IsOptionsSelected = false;
            IsProgressSelected = false;
            IsResultsSelected = true;

            IsCancellationInProgress = true;
            // Cancelling the shared token stops the pre-shred scan as well as the shred.
            _ctsScan.Cancel();
            DoneShreddingCommand.RaiseCanExecuteChanged();
            await _driveShredderService.CancelDriveShredding();
            // Drives not yet shredded are the selected ones whose DisplayName is not among the
            // finished labels. For example, with C and D selected and only C finished, the list is
            // [D]. A new collection is assigned so SetProperty notifies the view.
            NonShreddedDrives = new ObservableCollection<string>(Drives.Where(d => d.IsSelected && !ShreddedDrives.Contains(d.DisplayName)).Select(d => d.DisplayName).ToList());
            // The "nothing cancelled" label shows only when every selected drive had already
            // finished.
            IsNoCanceledShredLabelVisible = NonShreddedDrives.Count == 0;
            IsCancellationInProgress = false;

            Constants.APP_IDLE = true;
            DoneShreddingCommand.RaiseCanExecuteChanged();
        }

        private bool CanExecuteCancelShreddingCommand()
        {
            return true;
        }

        #endregion

        #region DoneShreddingCommand

        private DelegateCommand _doneShreddingCommand;
        public DelegateCommand DoneShreddingCommand =>
            _doneShreddingCommand ?? (_doneShreddingCommand = new DelegateCommand(ExecuteDoneShreddingCommand, CanExecuteDoneShreddingCommand));

        /// <summary>
        /// Returns to the options panel and clears the progress display. The drive result lists are
        /// kept until the next run clears them.
        /// </summary>
        private void ExecuteDoneShreddingCommand()
        {
            IsOptionsSelected = true;
            IsProgressSelected = false;
            IsResultsSelected = false;
            CurrentDriveLabel = "";
            StageProgress = 0;
        }

        private bool CanExecuteDoneShreddingCommand()
        {
            // Done stays disabled while a cancel is still waiting on the service.
            return !IsCancellationInProgress;
        }

        #endregion

        #region AutoShredCommand

        private DelegateCommand _autoShredCommand;
        public DelegateCommand AutoShredCommand =>
            _autoShredCommand ?? (_autoShredCommand = new DelegateCommand(ExecuteAutoShredCommand, CanExecuteAutoShredCommand));

        /// <summary>
        /// Each mode presets the options and starts a run only when its settings apply. Its flag is
        /// reset after starting so the next execution does not start again, and it stays set when
        /// no matching drive is found.
        /// </summary>
        private void ExecuteAutoShredCommand()
        {
            if (IsAutoShred)
                if (SetAutoShredValues())
                {
                    StartShreddingCommand.Execute();
                    IsAutoShred = false;
                }
            if (IsPopupShredding)
                if (SetPopupShredValues())
                {
                    StartShreddingCommand.Execute();
                    IsPopupShredding = false;
                }
            // These refreshes make the buttons reflect the drive selection and the options just
            // set.
            StartShreddingCommand.RaiseCanExecuteChanged();
            CancelShreddingCommand.RaiseCanExecuteChanged();
            DoneShreddingCommand.RaiseCanExecuteChanged();
        }

        private bool CanExecuteAutoShredCommand()
        {
            return true;
        }

        #endregion


        /// <summary>
        /// Copies each service progress report into the bound properties that the progress panel
        /// shows.
        /// </summary>
        private void DriveShredderProgressUpdated(object sender, DriveShredderProgressEventArgs e)
        {
            CurrentDrive = e.CurrentDrive;
            TotalDrives = e.TotalDrives;
            StageProgress = e.StageProgress;
            Stage = e.Stage;
            FileOrMessage = e.FileNameOrMessage;
            CurrentDriveLabel = e.DriveName;
            // An EtaMS of -1 means no estimate, and the previous ETA text is kept. For example,
            // 125000 ms shows as "02:05".
            if (e.EtaMS != -1)
            {
                TimeSpan eta = TimeSpan.FromMilliseconds(e.EtaMS);
                ETA = eta.TotalHours >= 1 ? (int)eta.TotalHours + eta.ToString(@"\:mm\:ss") : eta.ToString(@"mm\:ss");
            }

            // The completion event fires only when the finished stage arrives for the last drive,
            // for example drive 2 of 2. The match is on the exact stage text.
            if (CurrentDrive == TotalDrives && Stage == "Drive shred finished")
            {
                _eventAggregator.GetEvent<ShreddingCompletedEvent>().Publish();
            }

            if (Stage == "Drive shred finished")
            {
                // The finished-drive list and its label are updated on the application's
                // dispatcher, queued rather than run inline.
                string finishedDriveLabel = e.DriveName;
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ShreddedDrives.Add(finishedDriveLabel);
                    IsNoShredLabelVisible = false;
                }));
            }
        }

        /// <summary>
        /// Reads the auto-shred choices stored in the registry and casts the two stored integers to
        /// the enums. Nothing changes and false is returned when no drive's DisplayName matches the
        /// stored name.
        /// </summary>
        private bool SetAutoShredValues()
        {

            string driveName = RegistryUtils.GetRegistryKeyValue<string>("SelectedDrive", false);
            ShredType ShredType = (ShredType)RegistryUtils.GetRegistryKeyValue<int>("DriveShredOption", false);
            ShredOperation shredOperationType = (ShredOperation)RegistryUtils.GetRegistryKeyValue<int>("ShredOperationType", false);

            DriveForShredViewModel drive = Drives.FirstOrDefault(d => d.DisplayName == driveName);

            if (drive != null)
            {
                drive.IsSelected = true;
                FileDeleteOption = ShredType;
                ShredOperationType = shredOperationType;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Popup mode always takes the first drive in the list, hides its SSD warning, and uses
        /// fixed defaults: three passes and free space only. It returns false only when there are
        /// no drives.
        /// </summary>
        private bool SetPopupShredValues()
        {
            DriveForShredViewModel drive = Drives.FirstOrDefault();

            if (drive != null)
            {
                drive.HideSSDWarning = true;
                drive.IsSelected = true;
                FileDeleteOption = ShredType.Overwrite3;
                ShredOperationType = ShredOperation.ShredEmptySpaceOnly;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs the scan in four stages (update check, file scan plus application scan, registry
        /// scan, tally) and sets StageProgress to 25, 50, 75 and 100 after each. A cancel between
        /// stages throws OperationCanceledException, which the caller swallows.
        /// </summary>
        private async Task ScanAsync(CancellationToken cancellationToken)
        {
            List<SoftwareUpdate> updates = null;

            _registryIssues = 0;
            _junkFiles = 0;
            _vulnerableSoftware = 0;

            updates = (await _softwareUpdaterService.GetSoftwareUpdatesAsync()).ToList();
            // Every available software update counts as one piece of vulnerable software.
            _vulnerableSoftware = updates.Count();
            StageProgress = 25;

            List<FileFix> fileErrors = new List<FileFix>();

            // The scanners and the rules engine are resolved from the Autofac container held by
            // the service locator, not injected.
            IContainer container = ServiceLocator.Current.GetInstance<IContainer>();
            ILog logger = container.Resolve<ILog>();

            // The scan log file is configured only when the log-reports setting is on.
            if (RegistryUtils.GetRegistrySettingValue("IsLogReportsEnabled", true, true))
            {
                logger.ConfigLogger("SmartScanLog.txt", 0, false, false);
            }

            // The factory gives a new scanner on each call, and the using block disposes it after
            // the scan.
            var fileScannerFactory = container.Resolve<Func<IFileScanner>>();
            var rulesEngin = container.Resolve<IRulesEngine>();
            // Rules must be loaded before GetActiveFileRules and GetActiveRegistryRules are called
            // below.
            await rulesEngin.Load();

            // Registry sections are enabled. For each browser, the object is built with false and
            // then only its tracking-cookie and cache or temporary-file options are switched on.
            IScannerSettings scannerSettings = new ScannerSettings(logger)
            {
                RegistryErrors = new RegistryScanSections(true),
                Chrome = new ChromeScanOptions(false)
                {
                    IsChromeTrackingCookiesEnabled = true,
                    IsChromeInternetCacheEnabled = true
                },
                Edge = new EdgeScanOptions(false)
                {
                    IsEdgeTrackingCookiesEnabled = true,
                    IsEdgeInternetCacheEnabled = true
                },
                Firefox = new FirefoxScanOptions(false)
                {
                    IsFirefoxTrackingCookiesEnabled = true,
                    IsFirefoxInternetCacheEnabled = true
                },
                InternetExplorer = new InternetExplorerScanOptions(false)
                {
                    IsIETrackingCookiesEnabled = true,
                    IsIETemporaryFilesEnabled = true
                },
                Opera = new OperaScanOptions(false)
                {
                    IsOperaTrackingCookiesEnabled = true,
                    IsOperaInternetCacheEnabled = true
                },
                progressStatus = new ScanProgressStatus()
                {
                    liveStatistics = new global::Services.UsageStatisticsUtils(logger)
                }
            };

            cancellationToken.ThrowIfCancellationRequested();

            using (IFileScanner fileScanner = fileScannerFactory())
            {
                List<FileFix> fileFixes = await fileScanner.Scan(scannerSettings, rulesEngin.GetActiveFileRules(), cancellationToken);
               
                fileErrors.AddRange(fileFixes);

            }

            StageProgress = 50;

            cancellationToken.ThrowIfCancellationRequested();

            IAppScannerService appScanner = container.Resolve<IAppScannerService>();

            // Only ApplicationScanned events contribute, and only their FileFix errors, which join
            // the file-scan results for the junk tally.
            appScanner.AppScanProgressUpdated += (ss, ee) =>
            {
                 if (ee.Type == AppScanProgressEventTpye.ApplicationScanned)
                 {
                     fileErrors.AddRange((ee.Errors.OfType<FileFix>().ToList()));
                 }
            };

            await appScanner.ScanApplications(appScanner.GetApplicationsToScan(), cancellationToken);

            StageProgress = 75;

            cancellationToken.ThrowIfCancellationRequested();

            List<RegistryFix> regErrors = new List<RegistryFix>();
            var registryScannerFactory = container.Resolve<Func<IRegistryScanner>>();
            using (IRegistryScanner registryScanner = registryScannerFactory())
            {
                var registryFixes = await registryScanner.Scan(scannerSettings, rulesEngin.GetActiveRegistryRules(), cancellationToken);
                regErrors.AddRange(registryFixes);

            }

            // Each registry fix counts as one registry issue.
            _registryIssues = regErrors.Count;

            // Junk is the sum of nFilesNumber over the file fixes, excluding the browser cookie,
            // cache and temporary-file types. Those are scanned but not counted. For example, a
            // fix of 40 files of another type plus a Chrome cache fix of 300 files gives 40.
            foreach (var fileErr in fileErrors)
            {
                if (   fileErr.ErrorType != ErrorTypes.CHROME_TRACKING_COOKIES
                    && fileErr.ErrorType != ErrorTypes.CHROME_INTERNET_CACHE
                    && fileErr.ErrorType != ErrorTypes.EDGE_TRACKING_COOKIES
                    && fileErr.ErrorType != ErrorTypes.INTERNET_EXPLORER_TRACKING_COOKIES
                    && fileErr.ErrorType != ErrorTypes.INTERNET_EXPLORER_TEMPORARY_FILES
                    && fileErr.ErrorType != ErrorTypes.FIREFOX_TRACKING_COOKIES
                    && fileErr.ErrorType != ErrorTypes.FIREFOX_INTERNET_CACHE
                    && fileErr.ErrorType != ErrorTypes.OPERA_TRACKING_COOKIES
                    && fileErr.ErrorType != ErrorTypes.OPERA_INTERNET_CACHE
                    && fileErr.ErrorType != ErrorTypes.EDGE_INTERNET_CACHE)
                {
                    _junkFiles += fileErr.nFilesNumber;
                }
            }

            StageProgress = 100;
        }

    }
}
