/*
 * Backs the panel that sends a system report: it forwards the email, note and send state to a
 * ReportSendForm and republishes them to bindings. The form's Changed event, which may fire on a
 * worker thread, goes through RaiseAll, which moves to the UI dispatcher before raising every
 * form-derived property. Sending runs the form's Send off the UI thread, maps its result to status
 * text, and on success may submit the suspicious files under the same reference. Preview writes
 * the JSON the form builds to a temp file and opens it in a text editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using Services;
using Services.AdvancedTools;
using Services.FileSubmission;
using Services.Localization;
using Services.TrustRating;

namespace FennoLin.ViewModels.NewUi {
    public class SendReportBarViewModel : BindableBase {
        private readonly Func<IEnumerable<SystemItem>> _items;
        private readonly ReportSendForm _form;

        /// <summary>
        /// Builds its own form from the license flag.
        /// </summary>
        public SendReportBarViewModel(Func<IEnumerable<SystemItem>> items, bool isPro)
            : this(items, new ReportSendForm(isPro)) { }

        public SendReportBarViewModel(Func<IEnumerable<SystemItem>> items, ReportSendForm form) {
            _items = items;
            _form = form;
            // Subscribes before the email refresh below starts, so a change reported by the
            // background RefreshEmail reaches the bindings.
            _form.Changed += () => RaiseAll();

            if (_form.IsPro && _form.KnownEmail == null) {
                // Fetch the account email so the panel opens on the reply line
                // instead of an empty email box.
                Task.Run(() => _form.RefreshEmail());
            }

            // ObservesProperty requeries CanExecute whenever CanSend is raised, which RaiseAll
            // does on every form change.
            SendCommand = new DelegateCommand(async () => await SendAsync(),
                () => CanSend).ObservesProperty(() => CanSend);
            PreviewCommand = new DelegateCommand(Preview);
        }

        private void RaiseAll() {
            // With no running application, Current is null and the properties are raised on the
            // calling thread.
            var app = System.Windows.Application.Current?.Dispatcher;
            if (app != null && !app.CheckAccess()) {
                // Re-enters on the UI thread, and the return keeps the raise from running twice.
                app.BeginInvoke(new System.Action(RaiseAll));
                return;
            }
            // The names are plain strings, so a renamed property must be renamed here too or its
            // binding stops updating.
            foreach (var p in new[] { "IsPro", "IsFree", "Email", "IsBusy", "CanSend",
                "ShowAlsoSend", "ShowEmailField", "HasKnownEmail", "ReplyLine" }) RaisePropertyChanged(p);
        }

        // Follow a license change made after the panel was built.
        public void LicenseChanged(bool pro) {
            _form.LicenseChanged(pro);
            // Only a switch to Pro looks up the account email.
            if (pro) Task.Run(() => _form.RefreshEmail());
        }

        // The report's Suspicious files, when it has any: the optional "also send
        // those files" (Pro only, off by default); the report goes first, the files
        // after.
        private List<string> _suspicious = new List<string>();
        public List<string> SuspiciousFiles {
            get { return _suspicious; }
            // The report page sets this after the panel may already be built: re-run
            // the visibility checks so the option appears once the report is made.
            set { _suspicious = value ?? new List<string>();
                RaisePropertyChanged("ShowAlsoSend"); RaisePropertyChanged("AlsoSendText"); }
        }
        private bool _alsoSend;
        public bool AlsoSendFiles { get { return _alsoSend; } set { SetProperty(ref _alsoSend, value); } }
        /// <summary>
        /// All four must hold: a Pro user with three suspicious files still sees no option when
        /// uploads or the feature flag are off.
        /// </summary>
        public bool ShowAlsoSend { get { return Services.FileSubmission.FileSubmissionService.FileUploadsEnabled
            && _form.IsPro
            && SuspiciousFiles.Count > 0
            && Services.FeatureFlags.IsOn("filesubmission"); } }
        public string AlsoSendText { get { return Loc.P("Help.SendReport.AlsoSend", SuspiciousFiles.Count); } }

        public bool IsPro { get { return _form.IsPro; } }
        public bool IsFree { get { return !_form.IsPro; } }

        public string Title { get { return Loc.T("Help.SendReport.TitlePro"); } }
        public string GuaranteeLine { get { return Loc.T("Help.SendReport.Guarantee"); } }
        public string WhatIsSentLine { get { return Loc.T("Help.SendReport.WhatIsSent"); } }
        public string FreeLine { get { return Loc.T("Help.SendReport.FreeLine"); } }
        public string EmailPlaceholder { get { return Loc.T("Help.SendReport.EmailPlaceholder"); } }

        // The reference number the server returns.
        public string TicketId { get; private set; }

        public string Email {
            get { return _form.Email; }
            set { _form.Email = value; }
        }

        // The email field on its own, only when there is no account email above.
        public bool ShowEmailField { get { return _form.ShowEmailField; } }
        public bool HasKnownEmail { get { return _form.HasKnownEmail; } }
        public string ReplyLine {
            get { return _form.KnownEmail != null
                ? Loc.F("Help.SendReport.LineEmail", _form.KnownEmail)
                : Loc.T("Help.SendReport.Line"); }
        }

        public string Note {
            get { return _form.Note; }
            set { _form.Note = value; }
        }
        /// <summary>
        /// Fixed limit exposed for binding.
        /// </summary>
        public int NoteMax { get { return 1000; } }
        public string NotePrompt { get { return Loc.T("Help.SendReport.NotePrompt"); } }
        public string NotePlaceholder { get { return Loc.T("Help.SendReport.NotePlaceholder"); } }

        public bool IsBusy { get { return _form.IsBusy; } }
        public bool CanSend { get { return _form.CanSend; } }

        private string _statusText;
        public string StatusText { get { return _statusText; } private set { SetProperty(ref _statusText, value); } }

        private bool _statusIsError;
        public bool StatusIsError { get { return _statusIsError; } private set { SetProperty(ref _statusIsError, value); } }

        public ICommand SendCommand { get; }
        public ICommand PreviewCommand { get; }
        public ICommand GetProCommand { get; set; }

        // Open the JSON package this button sends, in Notepad, so a user can
        // read what a report contains.
        private void Preview() {
            try {
                var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DraleRel-report-preview.json");
                // The delegate is invoked at click time, so the preview shows the current items;
                // with no delegate, BuildJson gets null.
                System.IO.File.WriteAllText(path, _form.BuildJson(_items?.Invoke()));
                System.Diagnostics.Process.Start("notepad.exe", "\"" + path + "\"");
            } catch (Exception) { }
        }

        private async Task SendAsync() {
            // The command can still fire between form changes, so CanSend is checked again here.
            if (!CanSend) return;
            StatusText = Loc.T("Help.SendReport.Sending");
            StatusIsError = false;

            try {
                // Copied to a list on the UI thread before Task.Run, so the worker reads a fixed
                // snapshot.
                var items = _items?.Invoke()?.ToList();
                var result = await Task.Run(() => _form.Send(items));
                // A null result clears the status and shows no error.
                if (result == null) { StatusText = null; return; }

                if (result.Sent) {
                    TicketId = result.TicketId;
                    StatusText = Loc.T("Help.SendReport.SentReply");
                    // The tick alone is not enough: ShowAlsoSend is checked again, so a tick left
                    // on after the files or the license went away sends nothing.
                    if (_alsoSend && ShowAlsoSend) {
                        // Same reference as the report. A failure here is ignored,
                        // the report is already sent.
                        var e = _form.Email?.Trim();
                        var fl = SuspiciousFiles.ToList();
                        var ti = result.TicketId;
                        await Task.Run(() => {
                            try {
                                new FileSubmissionService().Submit(fl.Select(f =>
                                    new SampleCandidate { Path = f, Reason = "System Report: rated Suspicious", Trust = TrustLevel.Suspicious }),
                                    e, false, ti);
                            } catch (Exception) { }
                        });
                    }
                } else {
                    StatusIsError = true;
                    // NoConnection selects the offline message, and every other failure gets the
                    // generic one.
                    StatusText = Loc.T(result.NoConnection ? "Help.SendReport.Offline" : "Help.SendReport.Failed");
                }
            } catch (Exception) {
                // An exception while gathering items or sending ends the same way as a failed
                // send.
                StatusIsError = true;
                StatusText = Loc.T("Help.SendReport.Failed");
            }
        }
    }
}
