namespace FennoLin.ViewModels.AppUpdate
{
    using System;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Threading;

    using Microsoft.Practices.ServiceLocation;

    using Prism.Commands;
    using Prism.Mvvm;

    using Services;
    using Services.AppUpdate;
    using Services.Definitions;
    using Services.Interfaces;
    using Services.Models.Tuneup;

    using FennoLin.Interfaces.ViewModels;
    using FennoLin.Utils;
    using FennoLin.Views.AppUpdate;

    /// <summary>
    /// View model for the app update panel
    /// </summary>
    public class CheckForUpdatesViewModel : BindableBase
    {
        private SpywareDatabaseDownloadView upgradeDownload;
        private readonly IScanRepairViewModel _scanRepairViewModel;
        private readonly IFileShredderViewModel _fileShredderViewModel;
        private readonly IUninstallViewModel _uninstallViewModel;
        private readonly IAppUpdateService _appUpdateService;
        private readonly IDatabaseUpdateService _databaseUpdateService;
        private readonly ITuneupGroupViewModel _tuneupGroupViewModel;
        private readonly IStartupOptimizerViewModel _startupOptimizerViewModel;
        private readonly Tuneup.TuneupViewModel _tuneupViewModel;
        private AppUpdateStateInfo _stateInfo;
        private bool _isBusy;

        /// <summary>
        /// The first time check
        /// </summary>
        private bool _firstTimeCheck;

        /// <summary>
        /// The is free version
        /// </summary>
        private bool _isFreeVersion;

        /// <summary>
        /// Gets the latest application version.
        /// </summary>
        /// <value>
        /// The latest application version.
        /// </value>
        public Version LatestAppVersion { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is busy.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is busy; otherwise, <c>false</c>.
        /// </value>
        public bool IsBusy
        {
            get
            {
                return this._isBusy;
            }

            private set
            {
                this.SetProperty(ref this._isBusy, value);
            }
        }

        /// <summary>
        /// Last user input state of app update service
        /// </summary>
        public AppUpdateStateInfo StateInfo
        {
            get
            {
                return this._stateInfo;
            }

            private set
            {
                this.SetProperty(ref this._stateInfo, value);
                this.CheckForUpdatesCommand.RaiseCanExecuteChanged();
                ((DelegateCommandBase)this.UpdateCommand).RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Handles progress updated event of the database update service
        /// </summary>
        private void DatabaseUpdateProgressUpdated(object sender, DatabaseUpdateProgressEventArgs e)
        {
            this.DatabaseProgress = e.Progress;
            this.DatabaseProgressMessage = e.Message;
        }

        /// <summary>
        /// A text indicating database update progress
        /// </summary>
        public string DatabaseProgressMessage
        {
            get
            {
                return this._databaseProgressMessage;
            }

            set
            {
                this.SetProperty(ref this._databaseProgressMessage, value);
            }
        }

        /// <summary>
        /// A value lying between 0 and 100 indicating database update progress
        /// </summary>
        public double DatabaseProgress
        {
            get
            {
                return this._databaseProgress;
            }

            set
            {
                this.SetProperty(ref this._databaseProgress, value);
            }
        }

        /// <summary>
        /// Returns true if database updates are available, otherwise false.
        /// A value of false while DatabaseCheckingInProgress is true means that
        /// you should wait until DatabaseCheckingInProgress changes to
        /// false.
        /// </summary>
        public bool DatabaseUpdatesAvailable
        {
            get
            {
                return this._databaseUpdatesAvailable;
            }

            set
            {
                this.SetProperty(ref this._databaseUpdatesAvailable, value);
            }
        }

        /// <summary>
        /// Returns true while database is being updated, or checked for new updates
        /// </summary>
        public bool DatabaseCheckingInProgress
        {
            get
            {
                return this._databaseCheckingInProgress;
            }
            set
            {
                this.SetProperty(ref this._databaseCheckingInProgress, value);

                if (CheckForUpdatesCommand != null)
                {
                    this.CheckForUpdatesCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether [database update error].
        /// </summary>
        /// <value>
        /// <c>true</c> if [database update error]; otherwise, <c>false</c>.
        /// </value>
        public bool DatabaseUpdateError
        {
            get
            {
                return this._databaseUpdateError;
            }
            set
            {
                this.SetProperty(ref this._databaseUpdateError, value);

                if (CheckForUpdatesCommand != null)
                {
                    this.CheckForUpdatesCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the database update error message.
        /// </summary>
        /// <value>
        /// The database update error message.
        /// </value>
        public string DatabaseUpdateErrorMessage
        {
            get
            {
                return this._databaseUpdateErrorMessage;
            }
            set
            {
                this.SetProperty(ref this._databaseUpdateErrorMessage, value);
            }
        }

        /// <summary>
        /// The update spyware database command
        /// </summary>
        public ICommand UpdateSpywareDatabaseCommand { get; private set; }

        /// <summary>
        /// Executes the update spyware database command.
        /// </summary>
        private async void ExecuteUpdateSpywareDatabaseCommand()
        {
            this.DatabaseUpdateError = false;
            this._databaseUpdateService.ManualUpdateRunning = false;
            if (this._databaseUpdateService.AutoUpdateRunning)
            {
                this.DatabaseUpdateError = true;
                this.DatabaseUpdateErrorMessage = "An automatic update is in progress, please check back in a few minutes";
            }
            else
            {
                this.DatabaseProgressMessage = "Updating Spyware Database...";
                this.DatabaseCheckingInProgress = true;
                bool successFull = await this._databaseUpdateService.UpdateDatabase(false);
                this.DatabaseCheckingInProgress = false;
                if (successFull)
                {
                    this.DatabaseUpdatesAvailable = false;
                }
                else
                {
                    this.DatabaseUpdateError = true;
                    this.DatabaseUpdateErrorMessage = "Error while updating database. Please try again later.";
                    this.DatabaseUpdatesAvailable = true;
                }
            }
        }

        /// <summary>
        /// Determines whether this instance can execute update AntiSpyware database command.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance can execute; otherwise, <c>false</c>.
        /// </returns>
        private bool CanExecuteUpdateSpywareDatabaseCommand()
        {
            return true;
        }

        /// <summary>
        /// Gets the update command.
        /// </summary>
        /// <value>
        /// The update command.
        /// </value>
        public ICommand UpdateCommand { get; private set; }

        /// <summary>
        /// Command bound to Check for updates button
        /// </summary>
        public DelegateCommand CheckForUpdatesCommand { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="CheckForUpdatesViewModel"/> class.
        /// </summary>
        /// <param name="appUpdateService">The application update service.</param>
        /// <param name="databaseUpdateService">The database update service.</param>
        /// <param name="scanRepairViewModel">The scan repair view model.</param>
        /// <param name="fileShredderViewModel">The file shredder view model.</param>
        /// <param name="uninstallViewModel">The uninstall view model.</param>
        /// <param name="tuneupGroupViewModel">The tuneup group view model.</param>
        /// <param name="startupOptimizerViewModel">The startup optimizer view model.</param>
        public CheckForUpdatesViewModel(IAppUpdateService appUpdateService, IDatabaseUpdateService databaseUpdateService, IScanRepairViewModel scanRepairViewModel, IFileShredderViewModel fileShredderViewModel, IUninstallViewModel uninstallViewModel, ITuneupGroupViewModel tuneupGroupViewModel, IStartupOptimizerViewModel startupOptimizerViewModel)
        {
            _uninstallViewModel = uninstallViewModel;
            _fileShredderViewModel = fileShredderViewModel;
            _scanRepairViewModel = scanRepairViewModel;
            _appUpdateService = appUpdateService;
            _databaseUpdateService = databaseUpdateService;
            _tuneupGroupViewModel = tuneupGroupViewModel;
            _startupOptimizerViewModel = startupOptimizerViewModel;

            this._databaseUpdateService.DatabaseUpdateProgressUpdated += this.DatabaseUpdateProgressUpdated;
            this._firstTimeCheck = true;

            _databaseUpdateService.ManualUpdateRunning = false;

            this.UpdateCommand = new DelegateCommand<bool?>((p) => this.ExecuteUpdate(p), (p) =>
            {
                return this.StateInfo.Status == AppUpdateCheckStatus.NewVersionAvailable || this.StateInfo.Status == AppUpdateCheckStatus.Error;
            });
            this.CheckForUpdatesCommand = new DelegateCommand(() => this.CheckForUpdates(), () => this.CanCheckForUpdates());
            this.UpdateSpywareDatabaseCommand = new DelegateCommand(() => this.ExecuteUpdateSpywareDatabaseCommand(), () => this.CanExecuteUpdateSpywareDatabaseCommand());

            this.DatabaseCheckingInProgress = false;
            this.DatabaseUpdatesAvailable = false;

            if (_appUpdateService != null)
            {
                this._appUpdateService.Subscribe(this.OnAppUpdateServiceStatusChanged);
            }

            SubscriptionUtils subscriptionUtils = new SubscriptionUtils();
            RegistrationResponseTypes isRegistered = subscriptionUtils.getRegistrationStatus("", false);
            this._isFreeVersion = isRegistered != RegistrationResponseTypes.FennoLinNowRegistered;

            this.CheckForUpdates();
        }

        /// <summary>
        /// Subscribers can call <see cref="IAppUpdateService.Subscribe"/>
        /// to receive last update check status from app update service.
        /// </summary>
        /// <param name="state">Received app update state.</param>
        private void OnAppUpdateServiceStatusChanged(Services.AppUpdate.AppUpdateState state)
        {
            switch (state.Code)
            {
                case AppUpdateStateCode.Idle:
                    this.StateInfo = new AppUpdateStateInfo(AppUpdateCheckStatus.AlreadyUptodate, state);
                    break;

                case AppUpdateStateCode.Checking:
                    this.StateInfo = new AppUpdateStateInfo(AppUpdateCheckStatus.Checking, state);
                    break;

                case AppUpdateStateCode.Available:
                    this.StateInfo = new AppUpdateStateInfo(AppUpdateCheckStatus.NewVersionAvailable, state);
                    if (_firstTimeCheck && this._isFreeVersion)
                    {
                        this._firstTimeCheck = false;

                        if (!this._scanRepairViewModel.IsAutoScan && !this._scanRepairViewModel.IsAutoScanPopup && !this._scanRepairViewModel.IsAutoClean && !this._fileShredderViewModel.IsRightClickShred && !this._uninstallViewModel.IsContextMenuUninstall && !this._tuneupGroupViewModel.IsTuneupResultScan && !this._startupOptimizerViewModel.IsServicesPopup && this._scanRepairViewModel.IsActivated)
                        {
                            ViewsUtils.ShowNewVersionAvailablePopupView(false, "Scan and cleaning complete!");
                        }

                        if (this._scanRepairViewModel.IsAutoClean && !this._scanRepairViewModel.IsActivated)
                        {
                            ViewsUtils.ShowNewVersionAvailablePopupView(true, "Uninstall Complete!", "uninstallupdate");
                        }

                        if (this._fileShredderViewModel.IsRightClickShred && !this._scanRepairViewModel.IsActivated)
                        {
                            this._fileShredderViewModel.ShouldShowUpdateAfterOperation = true;
                        }

                        if (this._uninstallViewModel.IsContextMenuUninstall && !this._scanRepairViewModel.IsActivated)
                        {
                            this._uninstallViewModel.ShouldShowUpdateAfterOperation = true;
                        }

                        if (this._tuneupGroupViewModel.IsTuneupResultScan && !this._scanRepairViewModel.IsActivated)
                        {
                            this._tuneupGroupViewModel.ShouldShowUpdateAfterOperation = true;
                        }

                        if (this._scanRepairViewModel.IsAutoScanPopup && !this._scanRepairViewModel.IsActivated)
                        {
                            this._scanRepairViewModel.ShowNewVersionPopupAfterScan = true;
                        }
                    }

                    break;

                case AppUpdateStateCode.Downloading:
                    this.StateInfo = new AppUpdateStateInfo(AppUpdateCheckStatus.Downloading, state);

                    if (upgradeDownload != null)
                    {
                        upgradeDownload.Value = ((AppUpdateDownloadProgressChangedState)state).Progress * 100;
                    }
                    break;

                case AppUpdateStateCode.WaitingForRestart:
                case AppUpdateStateCode.Error:
                    this.StateInfo = new AppUpdateStateInfo(AppUpdateCheckStatus.Error, state);
                    break;

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Determines whether this instance can check for updates.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance can check for updates; otherwise, <c>false</c>.
        /// </returns>
        private bool CanCheckForUpdates()
        {
            return this.StateInfo.State.Code != AppUpdateStateCode.Downloading &&
                this.StateInfo.State.Code != AppUpdateStateCode.Checking &&
                !this.DatabaseCheckingInProgress;
        }

        /// <summary>
        /// Checks for updates.
        /// </summary>
        private async void CheckForUpdates()
        {
            if (!this.CanCheckForUpdates())
            {
                return;
            }

            this.StateInfo.State.CheckForNewVersion();
            this.DatabaseProgressMessage = "Checking for spyware database updates...";
            this.DatabaseCheckingInProgress = true;
            this.DatabaseUpdatesAvailable = await this._databaseUpdateService.UpdatesAvailable();
            this.DatabaseCheckingInProgress = false;
        }

        /// <summary>
        /// Executes the update.
        /// </summary>
        /// <param name="forceFree">The force free.</param>
        private void ExecuteUpdate(bool? forceFree)
        {
            SubscriptionUtils subscriptionUtils = new SubscriptionUtils();
            RegistrationResponseTypes isRegistered = subscriptionUtils.getRegistrationStatus("", false);

            if (isRegistered == RegistrationResponseTypes.FennoLinNowRegistered || (forceFree.HasValue && forceFree.Value))
            {
                var availableState = this.StateInfo.State as AppUpdateAvailableState;
                if (availableState != null)
                {
                    availableState.Download();
                }
            }
            else
            {
                try
                {
                    ProcessUtils.StartDownloadBrowser(Constants.UPGRADE_URL, Constants.FennoLinGotToWebsiteForUpgrade, true);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Installs the update.
        /// </summary>
        public void InstallUpdate()
        {
            SubscriptionUtils subscriptionUtils = new SubscriptionUtils();
            RegistrationResponseTypes isRegistered = subscriptionUtils.getRegistrationStatus("", true);

            if (isRegistered == RegistrationResponseTypes.FennoLinNowRegistered)
            {
                upgradeDownload = new SpywareDatabaseDownloadView();
                upgradeDownload.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                upgradeDownload.ShowInTaskbar = false;

                upgradeDownload.MessageTitle = "DraleRel Pro Upgrade";
                upgradeDownload.Details = "Your DraleRel Pro upgrades are downloading.";
                upgradeDownload.Message = "You're Upgraded to DraleRel Pro!";
                upgradeDownload.Value = 0;

                upgradeDownload.Loaded += (s, e) =>
                {
                    var win = s as SpywareDatabaseDownloadView;

                    win.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        win.Activate();
                    }), DispatcherPriority.Background);
                };

                ((AppUpdateAvailableState)this.StateInfo.State).Download();

                upgradeDownload.ShowDialog();
                upgradeDownload = null;
            }
        }

        /// <summary>
        /// The database progress message
        /// </summary>
        private string _databaseProgressMessage;

        /// <summary>
        /// The database progress
        /// </summary>
        private double _databaseProgress;

        /// <summary>
        /// The database updates available
        /// </summary>
        private bool _databaseUpdatesAvailable;

        /// <summary>
        /// The database checking in progress
        /// </summary>
        private bool _databaseCheckingInProgress;

        /// <summary>
        /// The database update error
        /// </summary>
        private bool _databaseUpdateError;

        /// <summary>
        /// The database update error message
        /// </summary>
        private string _databaseUpdateErrorMessage;
    }
}
