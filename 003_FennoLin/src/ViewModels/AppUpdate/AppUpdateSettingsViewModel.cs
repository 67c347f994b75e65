/*
 * Holds the save logic for the update settings page. The save command is enabled only while
 * IsDirty is true. Saving checks product registration first, and when the product is not
 * registered it raises an activation prompt that offers buying a key or entering an activation
 * code. Registering from that prompt calls the subscription utilities, refreshes reminders, hides
 * the shell's register button on success, and closes the prompt window. Settings are written
 * through IApplicationSettings only once registration reports RegisteredPaid.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Interactivity.InteractionRequest;
using Services;
using Services.Definitions;
using Services.Interfaces;
using FennoLin.Interfaces;
using FennoLin.Interactions;
using Microsoft.Win32.TaskScheduler;
using System.Windows.Input;
using FennoLin.Utils;
using Autofac;
using Microsoft.Practices.ServiceLocation;
using FennoLin.Interfaces.ViewModels;
using System.Windows;
using Task = System.Threading.Tasks.Task;

namespace FennoLin.ViewModels.AppUpdate
{
    public class AppUpdateSettingsViewModel : BindableBase
    {
        #region Fields

        private ILog _logger;
        private IApplicationSettings _applicationSettings;
        private IInteractionService _userInteractionService;

        private bool _isAutoUpdateEnabled;
        private bool _isDirty;

        #endregion

        #region Properties
        private SendActivationNotification _notification;
        private readonly IReminderService _reminderService;

        /// <summary>
        /// Every assignment raises change notifications for IsDirty and for the name
        /// SchedulerUpdateString, even when the value is unchanged.
        /// </summary>
        public bool IsDirty
        {
            get { return _isDirty; }
            set
            {
                _isDirty = value;
                OnPropertyChanged(() => IsDirty);
                OnPropertyChanged("SchedulerUpdateString");
            }
        }

        public InteractionRequest<INotification> ShowActivationRequest { get; private set; }

        #endregion

        #region Commands
        public ICommand SaveCommand { get; private set; }
        #endregion

        #region Constructor

        public AppUpdateSettingsViewModel(IApplicationSettings applicationSettings, 
            IStatisticsEngine statisticsEngine, 
            ILog logger, 
            IInteractionService userInteractionService,
            IReminderService reminderService)
        {
            _applicationSettings = applicationSettings;
            _logger = logger;
            _userInteractionService = userInteractionService;
            _reminderService = reminderService;
            var subscriptionUtils = new SubscriptionUtils();

            subscriptionUtils.getRegistrationStatus();
            #region Create SaveCommand

            // The async lambda lets the command await Save, and ObservesProperty re-queries
            // CanSave whenever IsDirty changes.
            SaveCommand = new DelegateCommand(async () => { await Save(); }, CanSave).ObservesProperty(() => IsDirty);

            #endregion

            // initialize the activation request object
            ShowActivationRequest = new InteractionRequest<INotification>();

            LoadSettings();
        }

        #endregion


        private bool CanSave()
        {
            return IsDirty;
        }

        /// <summary>
        /// Throws InvalidOperationException if called while not dirty; the command's CanSave guard
        /// normally keeps it from being invoked then.
        /// </summary>
        private async Task Save()
        {
            if (!CanSave())
                throw new InvalidOperationException();

            _logger.Trace($"[Settings] Saving settings...");
            var controller = new SubscriptionUtils();
            if (controller.getRegistrationStatus() != RegistrationResponseTypes.RegisteredPaid)
            {
                // The notification is kept in _notification so that RegisterProduct can later read
                // the code the user typed into the prompt.
                _notification = new SendActivationNotification
                {
                    Title = "Activate DraleRel",
                    ActivationReason = "Saving settings requires a DraleRel Activation Code",
                    ActivationCode = "",
                    BuyProductCommand = new DelegateCommand(() =>
                    {
                        ProcessUtils.StartDownloadBrowser(Constants.BUY_NOW_LINK + "?src=popup01&dtls=advanced-report", Constants.FennoLinGotToWebsiteForKey, true);
                    }),
                    RegisterProductCommand = new DelegateCommand(RegisterProduct)
                };
                ShowActivationRequest.Raise(_notification);
            }
            // The status is read again rather than reusing the first answer. A registration
            // completed through the prompt by this point lets the save go ahead; otherwise only a
            // trace is written.
            if (controller.getRegistrationStatus() == RegistrationResponseTypes.RegisteredPaid)
            {
                _logger.Trace($"[Settings] Saving settings+++");
                try
                {
                    await SaveSettings();
                    await _userInteractionService.ShowAlertAsync("Settings saved successfully!", "Settings");
                }
                catch (Exception e)
                {
                    // Failures from saving or from showing the alert are traced and reported to
                    // the user.
                    _logger.Trace("[SaveSettings] Exception=" + e.ToString());
                    try
                    {
                        await _userInteractionService.ShowAlertAsync("Settings could not be saved.", "Settings");
                    }
                    catch (Exception alertException)
                    {
                        _logger.Trace("[SaveSettings] Exception=" + alertException.ToString());
                    }
                }
                _logger.Trace($"[Settings] Saving settings---");
            }
            else
            {
                _logger.Trace($"[Settings] Saving settings...ActivationCode required!");
            }
        }

        private void LoadSettings()
        {

        }

        private async Task SaveSettings()
        {
            await _applicationSettings.Save();
        }

        private void CreateSchedulerTasks()
        {
        }


        /// <summary>
        /// Does nothing unless a non-empty code was entered. The message returned by doRegistration
        /// is shown whatever the outcome. The register button is hidden only when the status for
        /// that code is RegisteredPaid, and the prompt window is closed in either case.
        /// </summary>
        private void RegisterProduct()
        {

            string authCode = _notification.ActivationCode;
            if (authCode != null && authCode.ToString().Length > 0)
            {
                SubscriptionUtils subscriptionUtils = new SubscriptionUtils();
                string retmsg = subscriptionUtils.doRegistration(authCode);
                _reminderService.UpdateRemindersByProductRegistrationStatus();
                _userInteractionService.ShowAlertAsync(retmsg, "Registration");
                if (subscriptionUtils.getRegistrationStatus(authCode) == RegistrationResponseTypes.RegisteredPaid)
                {
                    // The shell view model is resolved from the Autofac container, which is
                    // obtained through the service locator.
                    var container = ServiceLocator.Current.GetInstance<IContainer>();
                    var shellViewModel = container.Resolve<IShellViewModel>();
                    shellViewModel.IsRegisterButtonVisible = false;
                }
                CloseWindow("Activation Code Required");
            }
        }

        /// <summary>
        /// Closes every open window whose title contains the given text, so any other window with a
        /// matching substring closes as well.
        /// </summary>
        private static void CloseWindow(string title)
        {
            foreach (Window window in Application.Current.Windows)
            {
                if (window != null && window.Title.Contains(title))
                {
                    window.Close();
                }
            }
        }
    }
}
