/*
 * Form shown in an interaction popup that collects a name, email, description and consent, then
 * sends a system report. Preview builds the report locally from the current field values, writes
 * it as JSON to the temp folder and opens it in Notepad. Send first makes sure the product is
 * registered, using an ActivateProductViewModel, then sends the report at the file path carried by
 * the popup's notification. It shows an alert for the result and closes the popup only on success.
 * The send command is enabled only with consent and non-blank fields.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using Services;
using FennoLin.Interactions;
using FennoLin.Interfaces;
using Services.Interfaces;
using Prism.Commands;
using Prism.Interactivity.InteractionRequest;
using Prism.Mvvm;
using Prism.Regions;

namespace FennoLin.ViewModels
{
    public class SendSystemReportViewModel : BindableBase, IInteractionRequestAware, IRegionMemberLifetime
    {
        private readonly IAdvancedSystemReportService _advancedSystemReportService;
        private readonly IInteractionService _interactionService;

        /// <summary>
        /// Created at the end of the constructor, and used both for the registration check before
        /// sending and for the activation popup request exposed to the view.
        /// </summary>
        private ActivateProductViewModel _activateProductViewModel;

        private string _name;
        private string _email;
        private string _description;
        private bool _consentGiven;

        /// <summary>
        /// Notified by hand and set to true only while a send is in progress.
        /// </summary>
        public bool IsBusy { get; private set; }

        public string Name
        {
            get { return _name; }
            set
            {
                // The setter notifies only on a real change, which also drives re-evaluation of
                // SendReportCommand through ObservesProperty.
                if (value != _name)
                {
                    _name = value;
                    OnPropertyChanged(() => Name);
                }
            }
        }

        public string Email
        {
            get { return _email; }
            set
            {
                if (value != _email)
                {
                    _email = value;
                    OnPropertyChanged(() => Email);
                }
            }
        }

        public string Description
        {
            get { return _description; }
            set
            {
                if (value != _description)
                {
                    _description = value;
                    OnPropertyChanged(() => Description);
                }
            }
        }

        public ICommand SendReportCommand { get; set; }
        public ICommand CancelCommand { get; set; }

        public InteractionRequest<INotification> ShowActivationRequest
        {
            // Reads through _activateProductViewModel, which is assigned only as the constructor's
            // last step.
            get  { return _activateProductViewModel.ShowActivationRequest; } 
        }

        /// <summary>
        /// The popup host assigns both of these when the form is shown. FinishInteraction closes
        /// the popup, and Notification carries the report file path.
        /// </summary>
        public INotification Notification { get; set; }
        public Action FinishInteraction { get; set; }

        public SendSystemReportViewModel(IAdvancedSystemReportService advancedSystemReportService,
            IInteractionService interactionService,
            IReminderService reminderService)
        {
            _advancedSystemReportService = advancedSystemReportService;
            _interactionService = interactionService;
            
            // ObservesProperty re-runs CanSendReport whenever any of these four properties raises
            // a change.
            SendReportCommand = new DelegateCommand(SendReportAsync, CanSendReport)
                .ObservesProperty(() => Name)
                .ObservesProperty(() => Email)
                .ObservesProperty(() => Description)
                .ObservesProperty(() => ConsentGiven);

            PreviewReportCommand = new DelegateCommand(() =>
            {
                try
                {
                    // The preview is built from freshly gathered report items and the current
                    // field values, with false passed as the last Build argument.
                    var report = Services.AdvancedTools.SpywareReport.Build(new AdvancedSystemReportServiceUtils().getAdvancedReportItems(), this.Name, this.Email, this.Description, false);
                    var json = Services.AdvancedTools.SpywareReport.ToJson(report);

                    string tempPath = Path.GetTempPath();
                    // A fixed file name in the temp folder is used, so each preview overwrites the
                    // previous one.
                    string filename = Path.Combine(tempPath, "DraleRel-report-preview.json");
                    File.WriteAllText(filename, json);
                    // The path is quoted so that a temp folder containing spaces reaches Notepad
                    // as a single argument.
                    Process.Start("notepad.exe", "\"" + filename + "\"");
                }
                catch (Exception)
                {
                    // ignore if it fails to open notepad
                }
            });
            
            CancelCommand = new DelegateCommand(() =>
            {
                // Closes the popup without sending. This relies on the host having set
                // FinishInteraction.
                FinishInteraction();
            });

            this._activateProductViewModel = new ActivateProductViewModel(reminderService);
        }

        #region Implementation of IRegionMemberLifetime

        /// <summary>
        /// Returning false lets Prism remove the view from its region once it is deactivated, so
        /// each opening gets a fresh form.
        /// </summary>
        public virtual bool KeepAlive
        {
            get { return false; }
        }

        #endregion
        
        /// <summary>
        /// This is async void because it is the command's handler. Failures from the send or the
        /// success alert are caught below, so they do not escape.
        /// </summary>
        private async void SendReportAsync()
        {
            // If the user does not register when asked, the method returns before IsBusy is set
            // and nothing is sent.
            if (!this._activateProductViewModel.AskUserToRegisterProductIfNotRegistered())
            {
                return;
            }

            IsBusy = true;
            OnPropertyChanged(() => IsBusy);

            // The cast is outside the try, so Notification must be a SendSystemReportNotification
            // by the time Send runs.
            string reportPath = ((SendSystemReportNotification)this.Notification).ReportFilePath;
            try
            {
                await _advancedSystemReportService.SendReportAsync(Name, Email, Description, reportPath);

                await _interactionService.ShowAlertAsync("Your report has been sent to us! We will get back to you with a solution as soon as possible. Thank you for using DraleRel!", "Information");

                // The popup closes only after a successful send and alert. On failure it stays
                // open so the user can try again.
                this.FinishInteraction();
            }
            catch
            {
                await _interactionService.ShowAlertAsync("Error sending the report", "Error");
            }
            finally
            {
                // Runs after both success and failure, so the busy state is always cleared.
                IsBusy = false;
                OnPropertyChanged(() => IsBusy);
            }
        }

        /// <summary>
        /// Blank or whitespace-only text counts as missing. For example, consent given with Name "
        /// " keeps the command disabled.
        /// </summary>
        private bool CanSendReport()
        {
            return this.ConsentGiven
                &&
                !string.IsNullOrWhiteSpace(Name) &&
                !string.IsNullOrWhiteSpace(Email) &&
                !string.IsNullOrWhiteSpace(Description);
        }

        public bool ConsentGiven
        {
            get { return this._consentGiven; }
            // SetProperty raises the change that ObservesProperty watches, so ticking consent can
            // enable sending.
            set { this.SetProperty(ref this._consentGiven, value); }
        }

        public ICommand PreviewReportCommand { get; private set; }
    }
}
