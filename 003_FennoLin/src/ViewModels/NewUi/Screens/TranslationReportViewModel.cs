/*
 * Backs the page where a user flags shown localized strings and proposes better wording, then
 * uploads the report. SetStrings builds one row per shown string and looks up its English source.
 * It also wires each row's callback to the private Changed method, so flagging a row refreshes
 * CanSend, HasSomething, ShowHint and the send command's enabled state. SendAsync takes a snapshot
 * through BuildData, runs the Sender delegate off the UI thread, and turns the answer or any
 * exception into status text. A successful send leaves the page in its sent state for good.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using Services.Localization;

namespace FennoLin.ViewModels.NewUi.Screens
{
    /// <summary>
    /// One shown localized string in the "Report a translation issue" page: the user can
    /// flag it and suggest a better wording.
    /// </summary>
    public class TranslationReportRow : BindableBase
    {
        public string Key { get; set; } = "";
        public string Text { get; set; } = "";           // what the user sees, in their language
        public string Source { get; set; } = "";          // the English text it replaces (may be empty)
        private bool _flagged;
        public bool IsFlagged
        {
            get { return _flagged; }
            // A row built outside SetStrings has no callback, and the null-conditional call then
            // does nothing.
            set { if (SetProperty(ref _flagged, value)) Changed?.Invoke(); }
        }
        private string _suggested = "";
        /// <summary>
        /// Null is stored as an empty string so BuildData can trim it without a null check.
        /// </summary>
        public string Suggested { get { return _suggested; } set { SetProperty(ref _suggested, value ?? ""); } }
        public Action Changed;          // wired by the parent ViewModel
    }

    /// <summary>
    /// "Report a translation issue": one row per shown localized string to flag, plus an
    /// optional free-text "better wording".
    /// </summary>
    public class TranslationReportViewModel : BindableBase
    {
        public ObservableCollection<TranslationReportRow> Rows { get; } = new ObservableCollection<TranslationReportRow>();
        public string InstallId { get; set; } = "";
        public string AppVersion { get; set; } = "";
        public string Lang { get; set; } = "";
        public string Screen { get; set; } = "";
        /// <summary>
        /// Uses the endonym when Languages.Find knows the code, otherwise the raw code.
        /// </summary>
        public string LanguageLine { get { return Loc.F("I18nQa.Report.Language", Languages.Find(Lang)?.Endonym ?? Lang); } }

        public bool HasRows { get { return Rows.Count > 0; } }
        public bool NoRows { get { return Rows.Count == 0; } }

        /// <summary>Fills the list with the strings that can be flagged.</summary>
        public void SetStrings(IEnumerable<ShownString> shown)
        {
            // Clearing first makes each call replace the rows instead of appending.
            Rows.Clear();
            foreach (ShownString s in shown)
            {
                var row = new TranslationReportRow
                {
                    Key = s.Key, Text = s.Text, Source = Loc.EnglishText(s.Key) ?? "",
                };
                row.Changed = Changed;
                Rows.Add(row);
            }
            // Both row-count flags are computed, so they are raised by hand. Changed then
            // re-evaluates sending, since previously flagged rows are gone.
            RaisePropertyChanged("HasRows"); RaisePropertyChanged("NoRows");
            Changed();
        }

        // The screen the user was looking at, as PNG bytes.
        public byte[] ScreenshotPng { get; set; }

        /// <summary>Thumbnail of the screenshot, null when there is none.</summary>
        public System.Windows.Media.Imaging.BitmapSource ScreenshotThumb { get; set; }

        /// <summary>
        /// An empty array counts as no screenshot.
        /// </summary>
        public bool HasScreenshot { get { return ScreenshotPng != null && ScreenshotPng.Length > 0; } }

        private bool _attach = true;
        public bool AttachScreenshot { get { return _attach; } set { SetProperty(ref _attach, value); } }

        private string _better = "";
        public string BetterWording { get { return _better; }
            // Longer input is cut to its first 2000 characters: pasting 2500 stores 2000 and the
            // counter shows its maximum.
            set { var v = value ?? ""; if (v.Length > 2000) v = v.Substring(0, 2000);
                  if (SetProperty(ref _better, v)) { RaisePropertyChanged("CounterText"); Changed(); } } }
        public int MaxBetterWording { get { return 2000; } }
        public string CounterText { get { return Loc.F("I18nQa.Report.Counter", _better.Length, 2000); } }

        private bool _busy;
        /// <summary>
        /// Only SendAsync changes this. Each change also swaps the button text and re-evaluates
        /// CanSend.
        /// </summary>
        public bool IsBusy { get { return _busy; } private set { if (SetProperty(ref _busy, value)) { RaisePropertyChanged("SendText"); Changed(); } } }
        public string SendText { get { return _busy ? Loc.T("I18nQa.Report.Sending") : Loc.T("I18nQa.Report.Send"); } }

        private bool _sent;
        /// <summary>
        /// Nothing here sets it back, so once it is true, CanSend stays false and an instance sends
        /// at most once.
        /// </summary>
        public bool Sent { get { return _sent; } private set { if (SetProperty(ref _sent, value)) RaisePropertyChanged("NotSent"); } }
        public bool NotSent { get { return !_sent; } }

        private string _status;
        public string StatusText { get { return _status; } private set { SetProperty(ref _status, value); } }

        private bool _statusError;
        public bool StatusIsError { get { return _statusError; } private set { SetProperty(ref _statusError, value); } }

        /// <summary>
        /// Whitespace-only wording doesn't count, matching the trim in BuildData.
        /// </summary>
        public bool HasSomething { get { return Rows.Any(r => r.IsFlagged) || !string.IsNullOrWhiteSpace(_better); } }
        public bool CanSend { get { return !_busy && !_sent && HasSomething; } }
        public bool ShowHint { get { return !_sent && !HasSomething; } }

        public ICommand SendCommand { get; }
        public ICommand CloseCommand { get; set; }

        /// <summary>Performs the upload.</summary>
        public Func<TranslationReportData, Task<TranslationReport.Answer>> Sender { get; set; }

        public TranslationReportViewModel()
        {
            // The command can't see the state behind CanSend, so Changed calls
            // RaiseCanExecuteChanged after each relevant change.
            SendCommand = new DelegateCommand(async () => await SendAsync(), () => CanSend);
        }

        private void Changed()
        {
            RaisePropertyChanged("CanSend"); RaisePropertyChanged("HasSomething"); RaisePropertyChanged("ShowHint");
            (SendCommand as DelegateCommand)?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// A suggestion is sent only for a flagged row with non-blank text. A flagged row with "
        /// fix " sends "fix"; an unflagged row sends null whatever it holds.
        /// </summary>
        public TranslationReportData BuildData()
        {
            return new TranslationReportData
            {
                InstallId = InstallId, Version = AppVersion, Lang = Lang, Screen = Screen,
                Items = Rows.Select(r => new TranslationReportItem
                {
                    Key = r.Key, Text = r.Text, Source = r.Source, Flagged = r.IsFlagged,
                    Suggested = r.IsFlagged && r.Suggested.Trim().Length > 0 ? r.Suggested.Trim() : null,
                }).ToList(),
                BetterWording = _better.Trim(),
                ScreenshotPng = _attach ? ScreenshotPng : null,
            };
        }

        public async Task SendAsync()
        {
            // Returns without touching the status while a send is running, after success, with
            // nothing to send, or with no uploader.
            if (!CanSend || Sender == null) return;
            IsBusy = true; StatusText = null; StatusIsError = false;
            var data = BuildData();
            TranslationReport.Answer ans;
            // Task.Run with an async delegate waits for the inner task, so faults in starting or
            // in finishing the upload both reach the catch and become an Unreachable answer.
            try { ans = await Task.Run(() => Sender(data)); }
            catch (Exception) { ans = new TranslationReport.Answer(TranslationReport.Outcome.Unreachable, null, "network", null); }
            IsBusy = false;
            StatusText = ans.Message;
            StatusIsError = !ans.Ok;
            if (ans.Ok) Sent = true;      // the page stays up with the thank-you; Close confirms
            Changed();
        }

        /// <summary>Sample for the designer: the current language's real strings,
        /// with one row flagged.</summary>
        public static TranslationReportViewModel CreateSample()
        {
            var vm = new TranslationReportViewModel { Lang = Loc.Language.Code, Screen = "home" };
            vm.SetStrings(new[] { "Home.Scan.Button", "Home.Mode.Manual", "Home.Status.Protected", "Home.Frame.Upgrade" }
                .Where(Loc.HasKey).Select(k => new ShownString(k, Loc.T(k))));
            // The index check is needed because the filter drops keys the current language lacks,
            // which can leave fewer than two rows.
            if (vm.Rows.Count > 1) vm.Rows[1].IsFlagged = true;       // one example row pre-flagged
            return vm;
        }
    }
}
