/*
 * Drives the help-request form, where the user writes a message and an email, chooses whether to
 * include technical details and a screenshot, can preview the report, and sends it. Every input
 * setter goes through Changed, which re-raises CanSend and rebuilds the preview text, but only
 * while the preview is open. Details arrive later through the Details setter, which clears
 * DetailsLoading; until then, sending is blocked if details are included. SendAsync builds the
 * payload once, sends it on a worker thread, saves it locally if sending fails, and reports the
 * outcome through StatusText and StatusIsError.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Prism.Commands;
using Prism.Mvvm;
using Services.Localization;
using Services.Support;

namespace FennoLin.ViewModels.NewUi.Screens
{
    public class GetHelpViewModel : BindableBase
    {
        private string _message = "";
        private string _email = "";
        /// <summary>
        /// Stays false until set from outside or until a send is attempted, so EmailError does not
        /// show while the user is still typing.
        /// </summary>
        private bool _emailTouched;
        private bool _attachScreenshot;
        private bool _includeDetails = true;
        private GetHelpReport.TechnicalDetails _details;
        /// <summary>
        /// Starts true because details are expected to arrive later through the Details setter;
        /// while it is true and IncludeDetails is on, CanSend is false.
        /// </summary>
        private bool _detailsLoading = true;
        private bool _previewOpen;
        private string _previewText;
        private bool _isBusy;
        private bool _sent;
        private string _statusText;
        private bool _statusIsError;

        public GetHelpViewModel()
        {
            // The command re-queries CanSend whenever one of the five observed properties raises a
            // change. SendAsync checks CanSend again itself, so a click that races a state change
            // cannot start a send.
            SendCommand = new DelegateCommand(async () => await SendAsync(),
                () => CanSend).ObservesProperty(() => Message).ObservesProperty(() => Email)
                .ObservesProperty(() => IsBusy).ObservesProperty(() => DetailsLoading)
                .ObservesProperty(() => IncludeDetails);
            // The text is rebuilt just before the panel opens, so it never shows what was current
            // the last time it was open; while it stays open, Changed keeps it up to date.
            PreviewCommand = new DelegateCommand(() =>
            {
                if (!PreviewOpen)
                    RefreshPreview();
                PreviewOpen = !PreviewOpen;
            });
        }

        public bool IsPro { get; set; }
        public string AppVersion { get; set; }
        public string BuildCommit { get; set; }
        public byte[] ScreenshotPng { get; set; }
        public BitmapSource ScreenshotThumb { get; set; }

        /// <summary>
        /// A null array and a zero-length array both count as no screenshot.
        /// </summary>
        public bool HasScreenshot => ScreenshotPng != null && ScreenshotPng.Length > 0;

        public string Message
        {
            get => _message;
            set
            {
                // SetProperty returns false when the value is unchanged, so Changed runs only on a
                // real edit.
                if (SetProperty(ref _message, value)) Changed();
            }
        }

        public string Email
        {
            get => _email;
            set
            {
                if (SetProperty(ref _email, value))
                {
                    Changed();
                    // EmailError reads _email, so it must be re-raised here as well as from
                    // EmailTouched.
                    RaisePropertyChanged(nameof(EmailError));
                }
            }
        }

        public bool EmailTouched
        {
            get => _emailTouched;
            set
            {
                if (SetProperty(ref _emailTouched, value)) RaisePropertyChanged(nameof(EmailError));
            }
        }

        /// <summary>
        /// Gives a message only when the field is touched and holds non-blank text that fails
        /// IsValidEmail. Untouched "abc" gives null; touched "abc" gives the message. An empty
        /// email gives no message here, though CanSend still rejects it.
        /// </summary>
        public string EmailError => _emailTouched && !string.IsNullOrWhiteSpace(_email) && !GetHelpReport.IsValidEmail(_email)
            ? Loc.T("Help.GetHelp.EmailInvalid") : null;

        public bool IncludeDetails
        {
            get => _includeDetails;
            set
            {
                if (SetProperty(ref _includeDetails, value)) Changed();
            }
        }

        public bool AttachScreenshot
        {
            get => _attachScreenshot;
            set
            {
                if (SetProperty(ref _attachScreenshot, value)) Changed();
            }
        }

        public GetHelpReport.TechnicalDetails Details
        {
            get => _details;
            set
            {
                // There is no equality check, so every assignment, including null, ends loading
                // and refreshes state; null means loading finished with no details.
                _details = value;
                DetailsLoading = false;
                Changed();
            }
        }

        public bool DetailsLoading
        {
            get => _detailsLoading;
            set
            {
                // Bindings to CanSend update from this raise; the command notices the change
                // through its own observation of DetailsLoading.
                if (SetProperty(ref _detailsLoading, value)) RaisePropertyChanged(nameof(CanSend));
            }
        }

        public bool PreviewOpen
        {
            get => _previewOpen;
            set
            {
                if (SetProperty(ref _previewOpen, value)) RaisePropertyChanged(nameof(PreviewLinkText));
            }
        }
        /// <summary>
        /// The link label flips between the two keys as the panel opens and closes.
        /// </summary>
        public string PreviewLinkText => Loc.T(_previewOpen ? "Help.GetHelp.HidePreview" : "Help.GetHelp.Preview");

        public string PreviewText
        {
            get => _previewText;
            // Only RefreshPreview writes this.
            private set => SetProperty(ref _previewText, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (SetProperty(ref _isBusy, value))
                {
                    RaisePropertyChanged(nameof(CanSend));
                    // The button label switches to its sending text for as long as IsBusy is true.
                    RaisePropertyChanged(nameof(SendText));
                }
            }
        }
        public string SendText => Loc.T(_isBusy ? "Help.GetHelp.Sending" : "Help.GetHelp.Send");

        public bool Sent
        {
            get => _sent;
            private set
            {
                if (SetProperty(ref _sent, value)) RaisePropertyChanged(nameof(NotSent));
            }
        }
        /// <summary>
        /// Inverse of Sent, so a binding can hide the form once the report has gone out.
        /// </summary>
        public bool NotSent => !_sent;

        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value);
        }

        public bool StatusIsError
        {
            get => _statusIsError;
            private set => SetProperty(ref _statusIsError, value);
        }

        /// <summary>
        /// Example: message "hi", a valid email, IncludeDetails on and details still loading gives
        /// false; turning IncludeDetails off gives true, because the details are then not needed.
        /// </summary>
        public bool CanSend => !_isBusy
            && !string.IsNullOrWhiteSpace(_message)
            && GetHelpReport.IsValidEmail(_email)
            && (!_includeDetails || !_detailsLoading);

        public ICommand SendCommand { get; }
        public ICommand PreviewCommand { get; }
        public ICommand CloseCommand { get; set; }

        /// <summary>
        /// The preview is rebuilt only while it is open, so hidden state does not build a payload
        /// on every keystroke.
        /// </summary>
        private void Changed()
        {
            RaisePropertyChanged(nameof(CanSend));
            if (_previewOpen)
                RefreshPreview();
        }

        /// <summary>
        /// An unchecked option passes null rather than the stored data. That removes it from both
        /// the preview and the sent report, yet keeps it for when the box is checked again.
        /// </summary>
        private GetHelpReport.Payload BuildPayload()
        {
            return GetHelpReport.Build(_message, _email, IsPro, AppVersion, BuildCommit,
                _includeDetails ? _details : null,
                _attachScreenshot ? ScreenshotPng : null);
        }

        private void RefreshPreview()
        {
            try
            {
                // While included details are still being collected, a placeholder is shown instead
                // of a report that lacks them.
                PreviewText = _includeDetails && _detailsLoading
                    ? Loc.T("Help.GetHelp.Collecting")
                    : GetHelpReport.PreviewText(BuildPayload());
            }
            catch (Exception e)
            {
                // Any failure while building the preview becomes text inside the preview, so
                // refreshing never throws into the setters.
                PreviewText = Loc.F("Help.GetHelp.PreviewFailed", e.Message);
            }
        }

        private async Task SendAsync()
        {
            // Re-checked because state may have changed since the command last evaluated
            // CanExecute.
            if (!CanSend) return;
            // Marking the email as touched makes any validation message visible after a send
            // attempt.
            EmailTouched = true;
            IsBusy = true;
            StatusText = null;
            StatusIsError = false;

            // The payload is built on the UI thread before the worker starts, so it captures the
            // inputs at click time and later edits do not change what is sent.
            var payload = BuildPayload();
            var ok = false;
            string saved = null;
            try
            {
                await Task.Run(() =>
                {
                    // Sending runs off the UI thread; ok and saved are captured locals written by
                    // the worker and read only after the await returns.
                    ok = GetHelpReport.Send(GetHelpReport.ToJson(payload));
                    if (!ok)
                    {
                        // A failed local save is swallowed, leaving saved null so the plain
                        // not-sent message is shown.
                        try { saved = GetHelpReport.SaveLocally(payload, null); } catch (Exception) { }
                    }
                });
            }
            catch (Exception)
            {
                // An exception from Send itself counts as a failed send; the local save is not
                // reached on this path, so saved stays null.
                ok = false;
            }
            // Clearing IsBusy before the status is set re-enables the button, so the user can
            // retry after a failure.
            IsBusy = false;

            if (ok)
            {
                Sent = true;
                StatusText = Loc.F("Help.GetHelp.Sent", _email.Trim());
            }
            else
            {
                StatusIsError = true;
                // Only the file name of the saved path is shown, appended to a fixed folder label
                // and passed into the localized format.
                StatusText = saved != null
                    ? Loc.F("Help.GetHelp.SavedNotSent", "Documents\\DraleRel Reports\\" + Path.GetFileName(saved))
                    : Loc.T("Help.GetHelp.NotSent");
            }
        }

        /// <summary>
        /// Because Details is assigned through the initializer, its setter clears DetailsLoading,
        /// so the sample can send once a message and email are filled in.
        /// </summary>
        public static GetHelpViewModel CreateSample(bool pro)
        {
            return new GetHelpViewModel
            {
                IsPro = pro,
                AppVersion = "5.4.0.1",
                Details = new GetHelpReport.TechnicalDetails()
            };
        }
    }
}
