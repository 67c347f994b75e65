namespace FennoLin.ViewModels.AppUpdate
{
    using Microsoft.Practices.ServiceLocation;

    using Prism.Interactivity.InteractionRequest;
    using Prism.Mvvm;

    using Services;
    using Services.AppUpdate;
    using Services.Interfaces;

    using FennoLin.Interfaces;
    using FennoLin.Interfaces.ViewModels;
    using FennoLin.Interactions;
    using FennoLin.Properties;
    using FennoLin.Utils;

    /// <summary>
    /// View model for the app update panel
    /// </summary>
    public class AppUpdateMainViewModel : BindableBase
    {
        private IDriversUpdaterViewModel _driversUpdaterViewModel;

        /// <summary>
        /// Gets the check for updates view model.
        /// </summary>
        /// <value>
        /// The check for updates view model.
        /// </value>
        public CheckForUpdatesViewModel CheckForUpdatesViewModel { get; private set; }

        /// <summary>
        /// Gets the update settings view model.
        /// </summary>
        /// <value>
        /// The update settings view model.
        /// </value>
        public AppUpdateSettingsViewModel UpdateSettingsViewModel { get; private set; }

        /// <summary>
        /// Gets the save settings command.
        /// </summary>
        /// <value>
        /// The save settings command.
        /// </value>
        public System.Windows.Input.ICommand SaveSettingsCommand { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="AppUpdateMainViewModel"/> class.
        /// </summary>
        /// <param name="appUpdateService">The application update service.</param>
        /// <param name="applicationSettings">The application settings.</param>
        /// <param name="databaseUpdateService">The database update service.</param>
        /// <param name="statisticsEngine">The statistics engine.</param>
        /// <param name="logger">The logger.</param>
        /// <param name="userInteractionService">The interaction service.</param>
        /// <param name="reminderService">The reminder service.</param>
        /// <param name="scanRepairViewModel">The scan repair view model.</param>
        /// <param name="fileShredderViewModel">The file shredder view model.</param>
        /// <param name="uninstallViewModel">The uninstall view model.</param>
        /// <param name="tuneupGroupViewModel">The tuneup group view model.</param>
        /// <param name="driversUpdaterViewModel">The drivers updater view model.</param>
        /// <param name="startupOptimizerViewModel">The startup optimizer view model.</param>
        public AppUpdateMainViewModel(IAppUpdateService appUpdateService, IApplicationSettings applicationSettings, IStatisticsEngine statisticsEngine, ILog logger, IInteractionService userInteractionService, IReminderService reminderService, IDatabaseUpdateService databaseUpdateService, IScanRepairViewModel scanRepairViewModel, IFileShredderViewModel fileShredderViewModel, IUninstallViewModel uninstallViewModel, ITuneupGroupViewModel tuneupGroupViewModel, IDriversUpdaterViewModel driversUpdaterViewModel, IStartupOptimizerViewModel startupOptimizerViewModel)
        {
            _driversUpdaterViewModel = driversUpdaterViewModel;
            this.CheckForUpdatesViewModel = new CheckForUpdatesViewModel(appUpdateService, databaseUpdateService, scanRepairViewModel, fileShredderViewModel, uninstallViewModel, tuneupGroupViewModel, startupOptimizerViewModel);
            this.UpdateSettingsViewModel = new AppUpdateSettingsViewModel(applicationSettings, statisticsEngine, logger, userInteractionService, reminderService);
            this.SaveSettingsCommand = this.UpdateSettingsViewModel.SaveCommand;
        }
    }

    /// <summary>
    /// View model class providing information about the app update state
    /// and the last update check status.
    /// </summary>
    public class AppUpdateStateInfo
    {
        /// <summary>
        /// Gets the status of last update check.
        /// </summary>
        /// <value>
        /// The status.
        /// </value>
        public AppUpdateCheckStatus Status { get; private set; }

        /// <summary>
        /// Gets the app update state.
        /// </summary>
        /// <value>
        /// The state.
        /// </value>
        public Services.AppUpdate.AppUpdateState State { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="AppUpdateStateInfo"/> class.
        /// </summary>
        /// <param name="status">The status of last update check.</param>
        /// <param name="state">The app update state.</param>
        public AppUpdateStateInfo(AppUpdateCheckStatus status, Services.AppUpdate.AppUpdateState state)
        {
            this.Status = status;
            this.State = state;
        }
    }
}
