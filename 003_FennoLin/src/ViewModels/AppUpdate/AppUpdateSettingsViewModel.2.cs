/*
 * Drives the update-settings save flow behind SaveCommand, which is enabled only while IsDirty is
 * true. Save checks registration through SubscriptionUtils; when the product is not registered it
 * raises ShowActivationRequest with a SendActivationNotification whose commands open the buy page
 * or call RegisterProduct. Registration is then queried again, and only a registered product gets
 * its application settings saved and a result alert shown. RegisterProduct reads the code typed
 * into the notification that Save stored in _notification, so it depends on Save having built that
 * notification first; afterwards it closes any window whose title contains "Activation Code
 * Required".
 */
namespace FennoLin.ViewModels.AppUpdate
{
    using System;
    using System.Windows;

    using Prism.Commands;
    using Prism.Interactivity.InteractionRequest;
    using Prism.Mvvm;

    using Services;
    using Services.Interfaces;
    using Services.Utils;
    using Services.Definitions;

    using FennoLin.Interactions;
    using FennoLin.Interfaces;
    using FennoLin.Views;
    using Autofac;
    using Microsoft.Practices.ServiceLocation;
    using FennoLin.Interfaces.ViewModels;

    using System.Diagnostics;
    using FennoLin.Utils;

    /// <summary>
    /// View model for the app update panel
    /// </summary>
    public class AppUpdateSettingsViewModel : BindableBase
    {
        private ILog _logger;

        /// <summary>
        /// The application settings
        /// </summary>
        private IApplicationSettings _applicationSettings;

        /// <summary>
        /// The user interaction service
        /// </summary>
        private IInteractionService _userInteractionService;

        /// <summary>
        /// The is automatic update enabled
        /// </summary>
        private bool _isAutoUpdateEnabled;

        /// <summary>
        /// The is dirty
        /// </summary>
        private bool _isDirty;

        /// <summary>
        /// The registration Code need to be sent here
        /// </summary>
        private SendActivationNotification _notification;

        private readonly IReminderService _reminderService;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is dirty.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is dirty; otherwise, <c>false</c>.
        /// </value>
        public bool IsDirty
        {
            get
            {
                return this._isDirty;
            }

            // Assigns without an equality check, so both notifications are raised on every set;
            // the IsDirty notification is what makes SaveCommand re-query CanSave through
            // ObservesProperty.
            set
            {
                this._isDirty = value;
                this.OnPropertyChanged(() => this.IsDirty);
                // Also notifies the name "SchedulerUpdateString", so bindings using that name
                // refresh together with IsDirty.
                this.OnPropertyChanged("SchedulerUpdateString");
            }
        }

        /// <summary>
        /// REgistration code..
        /// </summary>
        public InteractionRequest<INotification> ShowActivationRequest { get; private set; }

        /// <summary>
        /// Gets the save command.
        /// </summary>
        /// <value>
        /// The save command.
        /// </value>
        public System.Windows.Input.ICommand SaveCommand { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="AppUpdateSettingsViewModel"/> class.
        /// </summary>
        /// <param name="applicationSettings">The application settings.</param>
        /// <param name="statisticsEngine">The statistics engine.</param>
        /// <param name="logger">The logger.</param>
        /// <param name="userInteractionService">The interaction service.</param>
        /// <param name="reminderService">The reminder service.</param>
        public AppUpdateSettingsViewModel(IApplicationSettings applicationSettings, IStatisticsEngine statisticsEngine, ILog logger, IInteractionService userInteractionService, IReminderService reminderService)
        {
            _applicationSettings = applicationSettings;
            _logger = logger;
            _userInteractionService = userInteractionService;
            _reminderService = reminderService;

            SubscriptionUtils subscriptionUtils = new SubscriptionUtils();
            // The returned registration status is discarded here.
            subscriptionUtils.getRegistrationStatus("", false);

            // Execute returns once Save reaches its first incomplete await; the rest of Save
            // continues on the captured context.
            this.SaveCommand = new DelegateCommand(async () => await this.Save(), () => this.CanSave()).ObservesProperty(() => this.IsDirty);

            //Register Product Activation Code popup..
            this.ShowActivationRequest = new InteractionRequest<INotification>();
            this.LoadSettings();
        }

        /// <summary>
        /// Returns true if save can currently happen
        /// </summary>
        /// <returns></returns>
        private bool CanSave()
        {
            return this.IsDirty;
        }

        /// <summary>
        /// Saves this instance.
        /// </summary>
        /// <exception cref="System.InvalidOperationException"></exception>
        private async System.Threading.Tasks.Task Save()
        {
            // Guards direct calls: running Save while IsDirty is false throws
            // InvalidOperationException instead of saving.
            if (!this.CanSave())
            {
                throw new InvalidOperationException();
            }

            this._logger.Trace("[Settings] Saving settings...");

            SubscriptionUtils subscriptionUtils = new SubscriptionUtils();
            RegistrationResponseTypes isRegistered = subscriptionUtils.getRegistrationStatus("", false);

            // Any status other than FennoLinNowRegistered, not only an explicit failure, leads to
            // the activation popup.
            if (isRegistered != RegistrationResponseTypes.FennoLinNowRegistered)
            {
                 // Stored in a field because RegisterProduct later reads the code the user typed
                 // into this same object.
                 this._notification = new SendActivationNotification
                 {
                     Title = "Activate DraleRel",
                     ActivationReason = "Saving settings requires a DraleRel Activation Code",
                     ActivationCode = "",
                     BuyProductCommand = new DelegateCommand(() =>
                     {
                         // Opens the buy link with fixed src and dtls query values.
                         ProcessUtils.StartDownloadBrowser(Constants.BUY_NOW_LINK + "?src=popup01&dtls=advanced-report", Constants.FennoLinGotToWebsiteForKey, true);
                     }),
                     RegisterProductCommand = new DelegateCommand(() => { this.RegisterProduct(); })
                 };

                 this.ShowActivationRequest.Raise(this._notification);
            }

            // Status is queried again rather than reusing isRegistered, so a registration
            // completed through the popup's register command before this point lets the save go
            // ahead; otherwise the save is skipped and only logged.
            if (subscriptionUtils.getRegistrationStatus("", false) == RegistrationResponseTypes.FennoLinNowRegistered)
            {
                this._logger.Trace("[Settings] Saving settings+++");
                Debug.WriteLine("[Settings] Saving settings+++");

                // A failed save shows a failure alert instead of the success alert; if that alert
                // itself throws, the second exception is only logged, so Save does not fail
                // because of it.
                try
                {
                    // SaveSettings awaits the application settings' own Save, so its exceptions
                    // land in the catch below.
                    await this.SaveSettings();

                    await this._userInteractionService.ShowAlertAsync("Settings saved successfully!", "Settings");
                }
                catch (Exception exception)
                {
                    this._logger.Trace("[SaveSettings] Exception=" + exception.ToString());
                    try
                    {
                        await this._userInteractionService.ShowAlertAsync("Settings could not be saved.", "Settings");
                    }
                    catch (Exception alertException)
                    {
                        this._logger.Trace("[SaveSettings] Exception=" + alertException.ToString());
                    }
                }

                this._logger.Trace("[Settings] Saving settings---");
                Debug.WriteLine("[Settings] Saving settings---");
            }
            else
            {
                Debug.WriteLine("[Settings] Saving settings...ActivationCode required!");
                this._logger.Trace("[Settings] Saving settings...ActivationCode required!");
            }
        }

        /// <summary>
        /// Load settings
        /// </summary>
        private void LoadSettings()
        {
        }

        /// <summary>
        /// Save settings
        /// </summary>
        private async System.Threading.Tasks.Task SaveSettings()
        {
            await this._applicationSettings.Save();
        }

        /// <summary>
        /// Creates the scheduler tasks.
        /// </summary>
        private void CreateSchedulerTasks()
        {
        }         

        /// <summary>
        /// Do reginstaration..
        /// </summary>
        private void RegisterProduct()
        {
            // Reads the code from the notification built by Save; this method is reached only
            // through that notification's RegisterProductCommand.
            string ASCode = this._notification.ActivationCode;

            // A null or empty code does nothing: no registration attempt, no alert, and the popup
            // stays open.
            if (ASCode != null && ASCode.ToString().Length > 0)
            {
                SubscriptionUtils subscriptionUtils = new SubscriptionUtils();
                string regMessage = subscriptionUtils.doRegistration(ASCode);

                // Reminders are refreshed after every attempt, whatever the registration result.
                this._reminderService.UpdateRemindersByProductRegistrationStatus();

                // Not awaited, so the method goes on to check status and close the popup without
                // waiting for the alert.
                this._userInteractionService.ShowAlertAsync(regMessage, "Registration");

                // Only a successful registration hides the shell's register button; the shell view
                // model is resolved from the Autofac container held by the service locator.
                if (subscriptionUtils.getRegistrationStatus(ASCode, false) == RegistrationResponseTypes.FennoLinNowRegistered)
                {
                    var shellViewModel = ServiceLocator.Current.GetInstance<IContainer>().Resolve<IShellViewModel>();
                    shellViewModel.IsRegisterButtonVisible = false;
                }

                // Runs whether or not registration succeeded, closing the activation popup by its
                // title.
                AppUpdateSettingsViewModel.CloseWindow("Activation Code Required");
            }
        }

        /// <summary>
        /// Closes the window.
        /// </summary>
        /// <param name="title">The title.</param>
        private static void CloseWindow(string title)
        {
            foreach (Window window in Application.Current.Windows)
            {
                // Matches by substring, so every open window whose title contains the text is
                // closed, not just the first.
                if (window != null && window.Title.Contains(title))
                {
                    window.Close();
                }
            }
        }
    }
}
