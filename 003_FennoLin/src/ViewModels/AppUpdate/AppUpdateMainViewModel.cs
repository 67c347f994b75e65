/*
 * Backs the update page. AppUpdateMainViewModel composes two child view models and exposes the
 * settings view model's save command. CheckForUpdatesViewModel tracks the application-update state
 * pushed by IAppUpdateService, and runs the spyware-database check and update through
 * IDatabaseUpdateService. Service states arrive through a subscription and are wrapped in
 * AppUpdateStateInfo, whose Status decides which commands are enabled. Checking runs once at
 * construction and again on demand, and is blocked while an app check or download is under way or
 * a database check is running. Downloading needs a registered product unless the caller forces it;
 * otherwise the upgrade page opens in a browser.
 */
using System;
using Autofac;
using Prism.Interactivity.InteractionRequest;
using Services.AppUpdate;
using Services.Definitions;
using Services.Interfaces;
using FennoLin.ViewModels;
using FennoLin.ViewModels.Uninstall;
using Prism.Commands;
using Prism.Mvvm;
using FennoLin.Interactions;
using FennoLin.ViewModels.RegistryBackup;
using System.Windows.Input;
using FennoLin.Interfaces;
using FennoLin.Interfaces.ViewModels;
using FennoLin.Utils;
using Services;
using FennoLin.ViewModels.Tuneup;

namespace FennoLin.ViewModels.AppUpdate
{
    /// <summary>
    /// Builds both child view models itself from the services it receives.
    /// </summary>
    public class AppUpdateMainViewModel : BindableBase
    {
        public CheckForUpdatesViewModel CheckForUpdatesViewModel { get; private set; }
        public AppUpdateSettingsViewModel UpdateSettingsViewModel { get; private set; }

        #region Commands

        public ICommand SaveSettingsCommand { get; private set; }

        #endregion


        public AppUpdateMainViewModel(IAppUpdateService appUpdateService,
            IApplicationSettings applicationSettings,
            IStatisticsEngine statisticsEngine,
            ILog logger,
            IInteractionService userInteractionService,
            IReminderService reminderService,
            IDatabaseUpdateService databaseUpdateService,
            IScanRepairViewModel scanRepairViewModel)
        {
            // Only the update and database services and the scan view model are supplied; the four
            // other view-model arguments are passed as null.
            CheckForUpdatesViewModel = new CheckForUpdatesViewModel(appUpdateService: appUpdateService, databaseUpdateService: databaseUpdateService, scanRepairViewModel: scanRepairViewModel,
                fileShredderViewModel: null, uninstallViewModel: null, tuneupGroupViewModel: null, startupOptimizerViewModel: null);
            UpdateSettingsViewModel = new AppUpdateSettingsViewModel(applicationSettings, statisticsEngine, logger, userInteractionService, reminderService);

            #region Create SaveSettingsCommand

            // This is the same command instance as the settings view model's SaveCommand, so its
            // enabled state follows that view model's IsDirty.
            SaveSettingsCommand = UpdateSettingsViewModel.SaveCommand;

            #endregion

        }

    }

    /// <summary>
    /// Pairs the service's state object with the simplified status the view binds to. Both are set
    /// once, in the constructor.
    /// </summary>
    public class AppUpdateStateInfo
    {

        public AppUpdateStateInfo(AppUpdateCheckStatus status, AppUpdateState state)
        {
            Status = status;
            State = state;
        }

        public AppUpdateState State { get; private set; }

        public AppUpdateCheckStatus Status { get; private set; }
    }

    public class CheckForUpdatesViewModel : BindableBase
    {
        private readonly IScanRepairViewModel _scanRepairViewModel;
        private readonly IFileShredderViewModel _fileShredderViewModel;
        private readonly IUninstallViewModel _uninstallViewModel;
        private readonly IAppUpdateService _appUpdateService;
        private readonly IDatabaseUpdateService _databaseUpdateService;
        private readonly ITuneupGroupViewModel _tuneupGroupViewModel;
        private readonly IStartupOptimizerViewModel _startupOptimizerViewModel;
        private readonly TuneupViewModel _tuneupViewModel;

        /// <summary>
        /// Null until the update service first reports a state. CanCheckForUpdates and
        /// UpdateCommand's predicate both read through it.
        /// </summary>
        private AppUpdateStateInfo _stateInfo;

        private bool _isBusy;

        private string _databaseProgressMessage;
        private double _databaseProgress;
        private bool _databaseUpdatesAvailable;
        private bool _databaseCheckingInProgress;
        private bool _databaseUpdateError;
        private string _databaseUpdateErrorMessage;

        public Version LatestAppVersion { get; private set; }

        public bool IsBusy
        {
            get { return _isBusy; }
            private set { SetProperty(ref _isBusy, value); }
        }

        public AppUpdateStateInfo StateInfo
        {
            get { return _stateInfo; }
            // Every new state re-evaluates CheckForUpdatesCommand and UpdateCommand; for example,
            // moving to Downloading disables the first and UpdateAvailable enables the second. The
            // commands are dereferenced without a null check, so states must not arrive before the
            // constructor creates them.
            private set
            {
                SetProperty(ref _stateInfo, value);
                CheckForUpdatesCommand.RaiseCanExecuteChanged();
                ((DelegateCommandBase)UpdateCommand).RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Copies the service's progress value and message into bindable properties. SetProperty
        /// raises PropertyChanged only when a value actually changes.
        /// </summary>
        private void DatabaseUpdateProgressUpdated(object sender, DatabaseUpdateProgressEventArgs e)
        {
            DatabaseProgress = e.Progress;
            DatabaseProgressMessage = e.Message;
        }

        public string DatabaseProgressMessage
        {
            get { return _databaseProgressMessage; }
            set { SetProperty(ref _databaseProgressMessage, value); }
        }
        public double DatabaseProgress
        {
            get { return _databaseProgress; }
            set { SetProperty(ref _databaseProgress, value);}
        }

        public bool DatabaseUpdatesAvailable
        {
            get { return _databaseUpdatesAvailable; }
            set { SetProperty(ref _databaseUpdatesAvailable, value); }
        }

        public bool DatabaseCheckingInProgress
        {
            get { return _databaseCheckingInProgress; }
            set
            {
                SetProperty(ref _databaseCheckingInProgress, value);

                // The guard covers assignments made before CheckForUpdatesCommand exists, since
                // this flag takes part in its predicate.
                if (CheckForUpdatesCommand != null)
                    CheckForUpdatesCommand.RaiseCanExecuteChanged();
            }
        }

        public bool DatabaseUpdateError
        {
            get { return _databaseUpdateError; }
            set
            {
                SetProperty(ref _databaseUpdateError, value);

                if (CheckForUpdatesCommand != null)
                    CheckForUpdatesCommand.RaiseCanExecuteChanged();
            }
        }

        public string DatabaseUpdateErrorMessage
        {
            get { return _databaseUpdateErrorMessage; }
            set { SetProperty(ref _databaseUpdateErrorMessage, value); }
        }


        public ICommand UpdateSpywareDatabaseCommand { get; private set; }

        /// <summary>
        /// Runs a manual database update, unless an automatic one is in progress, in which case it
        /// only sets the error flag and message. While UpdateDatabase(false) is awaited,
        /// DatabaseCheckingInProgress is true, which disables CheckForUpdatesCommand. On success no
        /// updates remain. On failure the error is shown and updates are treated as still
        /// available.
        /// </summary>
        private async void ExecuteUpdateSpywareDatabaseCommand()
        {
            DatabaseUpdateError = false;
            _databaseUpdateService.ManualUpdateRunning = false;

            // if the database updated service is currently busy perform the update we cannot perform the update
            if (_databaseUpdateService.AutoUpdateRunning)
            {
                DatabaseUpdateError = true;
                DatabaseUpdateErrorMessage = "An automatic update is in progress, please check back in a few minutes";
                return;
            }

            DatabaseProgressMessage = $"Updating Spyware Database...";
            DatabaseCheckingInProgress = true;
            var result = await _databaseUpdateService.UpdateDatabase(false);
            DatabaseCheckingInProgress = false;
            if (result)
            {
                DatabaseUpdatesAvailable = false;
            }
            else
            {
                DatabaseUpdateError = true;
                DatabaseUpdateErrorMessage = $"Error while updating database. Please try again later.";
                DatabaseUpdatesAvailable = true;
            }
        }

        private bool CanExecuteUpdateSpywareDatabaseCommand()
        {
            return true;
        }

        public ICommand UpdateCommand { get; private set; }

        public DelegateCommand CheckForUpdatesCommand { get; private set; }

        public CheckForUpdatesViewModel(IAppUpdateService appUpdateService,
            IDatabaseUpdateService databaseUpdateService,
            IScanRepairViewModel scanRepairViewModel,
            IFileShredderViewModel fileShredderViewModel,
            IUninstallViewModel uninstallViewModel,
            ITuneupGroupViewModel tuneupGroupViewModel,
            IStartupOptimizerViewModel startupOptimizerViewModel)
        {
            _uninstallViewModel = uninstallViewModel;
            _fileShredderViewModel = fileShredderViewModel;
            _scanRepairViewModel = scanRepairViewModel;
            _appUpdateService = appUpdateService;
            _databaseUpdateService = databaseUpdateService;
            _tuneupGroupViewModel = tuneupGroupViewModel;
            _startupOptimizerViewModel = startupOptimizerViewModel;

            _databaseUpdateService.DatabaseUpdateProgressUpdated += DatabaseUpdateProgressUpdated;
            _databaseUpdateService.ManualUpdateRunning = false;

            #region Create UpdateCommand

            // The bool? command parameter reaches ExecuteUpdate as forceFree. The command is
            // enabled only for the NewVersionAvailable and Error statuses.
            UpdateCommand = new DelegateCommand<bool?>(ExecuteUpdate, p =>
            {
                return StateInfo.Status == AppUpdateCheckStatus.NewVersionAvailable || StateInfo.Status == AppUpdateCheckStatus.Error;
            });

            #endregion

            #region Create CheckForUpdatesCommand

            CheckForUpdatesCommand = new DelegateCommand(CheckForUpdates, CanCheckForUpdates);

            #endregion

            #region Create UpdateSpywareDatabaseCommand

            UpdateSpywareDatabaseCommand = new DelegateCommand(ExecuteUpdateSpywareDatabaseCommand, CanExecuteUpdateSpywareDatabaseCommand);
            #endregion

            DatabaseCheckingInProgress = false;
            DatabaseUpdatesAvailable = false;

            // Subscribing after all commands exist matters, because a delivered state goes through
            // the StateInfo setter, which raises CanExecuteChanged on CheckForUpdatesCommand.
            if (_appUpdateService != null)
                _appUpdateService.Subscribe(OnAppUpdateServiceStatusChanged);

            // CanCheckForUpdates reads StateInfo.State, so this first check relies on the
            // subscription above having already delivered a state.
            CheckForUpdates();
        }

        /// <summary>
        /// Maps service codes to view statuses. Error and UnspecifiedFailure both become Error, and
        /// codes not listed leave StateInfo unchanged.
        /// </summary>
        private void OnAppUpdateServiceStatusChanged(AppUpdateState state)
        {
            switch (state.Code)
            {
                case AppUpdateStateCode.AlreadyUptodate:
                    StateInfo = new AppUpdateStateInfo(AppUpdateCheckStatus.AlreadyUptodate, state);
                    break;

                case AppUpdateStateCode.Checking:
                    StateInfo = new AppUpdateStateInfo(AppUpdateCheckStatus.Checking, state);
                    break;

                case AppUpdateStateCode.Error:
                case AppUpdateStateCode.UnspecifiedFailure:
                    StateInfo = new AppUpdateStateInfo(AppUpdateCheckStatus.Error, state);
                    break;

                case AppUpdateStateCode.UpdateAvailable:
                    StateInfo = new AppUpdateStateInfo(AppUpdateCheckStatus.NewVersionAvailable, state);
                    break;

                case AppUpdateStateCode.Downloading:
                    StateInfo = new AppUpdateStateInfo(AppUpdateCheckStatus.Downloading, state);
                    break;
            }
            // A check UpdateNow started installs the version it finds.
            if (_installWhenOffered && state.Code != AppUpdateStateCode.Checking)
            {
                _installWhenOffered = false;
                if (state is AppUpdateAvailableState) InstallUpdate();
            }
        }

        private bool _installWhenOffered;

        /// <summary>
        /// Check and Update in one: a newer version already found is installed at once; otherwise a
        /// check runs (or the running one is awaited) and installs what it finds. Nothing starts
        /// while a download runs.
        /// </summary>
        public void UpdateNow()
        {
            var state = StateInfo?.State;
            if (state == null || state.Code == AppUpdateStateCode.Downloading) return;
            if (state is AppUpdateAvailableState) { InstallUpdate(); return; }
            _installWhenOffered = true;
            if (state.Code != AppUpdateStateCode.Checking) state.CheckForNewVersion();
        }

        /// <summary>
        /// A check is refused while the app service is checking or downloading, or while a database
        /// check or update holds DatabaseCheckingInProgress.
        /// </summary>
        private bool CanCheckForUpdates()
        {
            return StateInfo.State.Code != AppUpdateStateCode.Downloading
                   && StateInfo.State.Code != AppUpdateStateCode.Checking
                   && !DatabaseCheckingInProgress;
        }

        /// <summary>
        /// Starts the application check through the current state object, then checks the database.
        /// DatabaseCheckingInProgress stays true across the await, which keeps this command
        /// disabled until UpdatesAvailable returns.
        /// </summary>
        private async void CheckForUpdates()
        {
            if (!CanCheckForUpdates())
                return;

            StateInfo.State.CheckForNewVersion();

            DatabaseProgressMessage = $"Checking for spyware database updates...";
            DatabaseCheckingInProgress = true;
            DatabaseUpdatesAvailable = await _databaseUpdateService.UpdatesAvailable();
            DatabaseCheckingInProgress = false;
        }

        /// <summary>
        /// Downloads only when the registration status is RegisteredPaid or forceFree is true. Otherwise
        /// it opens the upgrade page in a browser, and any exception from starting the browser is
        /// ignored.
        /// </summary>
        private void ExecuteUpdate(bool? forceFree)
        {
            SubscriptionUtils subscriptionUtils = new SubscriptionUtils();
            if (subscriptionUtils.getRegistrationStatus() == RegistrationResponseTypes.RegisteredPaid || forceFree is true)
            {
                (StateInfo.State as AppUpdateAvailableState)?.Download();
            }
            else
            {
                //Jump to download browser
                try
                {
                    ProcessUtils.StartDownloadBrowser(Constants.UPGRADE_URL, Constants.FennoLinGotToWebsiteForUpgrade, true);
                }
                catch (Exception e)
                {

                }
                return;
            }
        }

        /// <summary>
        /// Applies the same registration rule as ExecuteUpdate, without the forceFree override. The
        /// null-conditional call makes it do nothing when the current state is not an
        /// AppUpdateAvailableState.
        /// </summary>
        public void InstallUpdate()
        {
            SubscriptionUtils subscriptionUtils = new SubscriptionUtils();
            if (subscriptionUtils.getRegistrationStatus() == RegistrationResponseTypes.RegisteredPaid)
            {
                (StateInfo.State as AppUpdateAvailableState)?.Download();
            }
            else
            {
                //Jump to upgrade landing page
                try
                {
                    ProcessUtils.StartDownloadBrowser(Constants.UPGRADE_URL, isNoAttempts:true);
                }
                catch (Exception e)
                {

                }
                return;
            }
        }
    }
}
