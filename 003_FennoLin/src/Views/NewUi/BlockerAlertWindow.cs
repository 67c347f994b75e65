/*
 * Shows a topmost corner alert for one blocker request and fills it from the request's reason,
 * path and flags. A Block or Allow click becomes a BlockerAlertAnswer written to the BlockerStore.
 * A background task then waits for the store's result and shows the outcome text in the window,
 * which closes on a timer, or at once when there is no text. RunStandalone loads a request by id
 * and waits while a full-screen app runs. It then shows either this window or, for Lock Mode and
 * remote-access requests, an AlertPopupWindow built by PopupFor. Both paths share AnswerAndWait.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Services.Blocker;
using Services.Localization;
using Services.TrustRating;
using Services.Utils;
using System.Windows.Threading;
using Services.Reputation;

namespace FennoLin.Views.NewUi
{
    public partial class BlockerAlertWindow : Window
    {
        private readonly BlockerStore _store;
        private readonly BlockerAlertRequest _request;
        /// <summary>
        /// How long AnswerAndWait waits for the store's result after writing the answer. Being
        /// static, it applies to every alert in the process.
        /// </summary>
        public static TimeSpan ResultTimeout = TimeSpan.FromSeconds(8);
        /// <summary>
        /// Set once Loaded has placed the window; until then SizeChanged does not move it.
        /// </summary>
        private bool _anchored;
        /// <summary>
        /// Set by the first answer, so later clicks and the Not spyware button do nothing.
        /// </summary>
        private bool _done;

        public BlockerAlertWindow()
        {
            InitializeComponent();
            NoActivateWindow.Apply(this);
            // Keeps the bottom edge 4 px above the work area's bottom when the height changes, for
            // example when Actions collapse and the result box appears, so the window grows or
            // shrinks upward.
            SizeChanged += (s, e) =>
            {
                if (!_anchored) { return; }
                var wa = SystemParameters.WorkArea;
                Top = wa.Bottom - ActualHeight - 4;
            };
        }

        public BlockerAlertWindow(BlockerStore store, BlockerAlertRequest request)
            : this()
        {
            _store = store;
            _request = request;
            ProgramName.Text = Path.GetFileName(request.Path);
            ProgramPath.Text = request.Path;
            var par = ParentProcess.StartedByText(request);
            if (par != null) { StartedBy.Text = par; StartedBy.Visibility = Visibility.Visible; }
            // The reason strings pick the layout; any other reason keeps the XAML defaults for
            // heading, body and buttons.
            if (request.Reason == "Suspicious (new detection)")
            {
                var asking = request.Flags != null && request.Flags.Contains("Known spyware, asking first");
                Heading.Text = Loc.T(asking ? "Alerts.Blocker.AskMode.Heading"
                                            : "Alerts.Blocker.SuspiciousNew.Heading");
                Body.Text = Loc.T(asking ? "Alerts.Blocker.AskMode.Body"
                                         : "Alerts.Blocker.SuspiciousNew.Body");
                if (!string.IsNullOrEmpty(request.Detection))
                {
                    Detection.Text = Loc.F("Engine.FalsePositive.Dialog.Detected", request.Detection);
                    Detection.Visibility = Visibility.Visible;
                }
                NotSpywareBtn.Visibility = Visibility.Visible;
            }
            else if (request.Reason == "Allowed (no answer)")
            {
                Heading.Text = Loc.F("Alerts.Blocker.AllowedNoAnswer.Heading", Path.GetFileName(request.Path));
                Body.Text = Loc.T("Alerts.Blocker.AllowedNoAnswer.Body");
                BlockBtn.Content = Loc.T("Alerts.Blocker.AllowedNoAnswer.Block");
                // With no Allow button the only answer is Block; Remember is hidden but checked,
                // so that block is always sent as remembered.
                AllowBtn.Visibility = Visibility.Collapsed;
                Remember.Visibility = Visibility.Collapsed;
                Remember.IsChecked = true;
            }
            else if (request.Reason == "Unsigned, unknown" || request.Reason == "Unsigned, suspicious")
            {
                Heading.Text = Loc.F("Alerts.Blocker.Unsigned.Heading", Path.GetFileName(request.Path));
                // The body text depends on whether BlockerPolicy says the program runs when no
                // answer comes.
                Body.Text = Loc.T(BlockerPolicy.NoAnswerAllows(request)
                    ? "Alerts.Blocker.Unsigned.Body" : "Alerts.Blocker.Body");
            }
            // Each raw flag is turned into display text by TrustDisplay.Text; null flags leave the
            // list empty.
            Flags.ItemsSource = request.Flags == null ? null
                : System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Select(request.Flags, TrustDisplay.Text));
            // Placement waits for Loaded because ActualWidth and ActualHeight are known only after
            // layout; the window sits 4 px in from the right and bottom of the work area.
            Loaded += (s, e) =>
            {
                var wa = SystemParameters.WorkArea;
                Left = wa.Right - ActualWidth - 4;
                Top = wa.Bottom - ActualHeight - 4;
                _anchored = true;
            };
        }


        private void Answer(bool allow)
        {
            if (_done) { return; }
            _done = true;
            var a = new BlockerAlertAnswer
            {
                Id = _request.Id,
                Allow = allow,
                Remember = Remember.IsChecked == true,
            };
            // A duration of 0 keeps the window open with the waiting text until the real result
            // arrives.
            ShowResult(Loc.T("Alerts.Popup.OneMoment"), 0);
            var store = _store;
            var req = _request;
            // Writing and waiting can take up to ResultTimeout, so they run off the UI thread; the
            // result comes back through the Dispatcher because ShowResult touches controls.
            System.Threading.Tasks.Task.Run(() => AnswerAndWait(store, req, a))
                .ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
                    ShowResult(t.Result, PopupResultText.DisplayMs(a)))));
        }

        /// <summary>
        /// Returns null when there is no store, a fixed message when the write fails (a separate
        /// one when the change needs admin approval), and otherwise the text PopupResultText builds
        /// from the reason, answer and result.
        /// </summary>
        public static string AnswerAndWait(BlockerStore store, BlockerAlertRequest req, BlockerAlertAnswer a)
        {
            if (store == null) { return null; }
            try { store.WriteAnswer(a); }
            catch (Services.Admin.ProtectionChanges.NotApprovedException) { return Loc.T("Alerts.Blocker.AllowNeedsAdmin"); }
            catch (Exception) { return Loc.T("Alerts.Blocker.SendFailed"); }
            BlockerAlertResult res = null;
            // A failed or timed-out wait leaves res null, and the text is built without a result
            // instead of failing.
            try { res = store.WaitForResult(req.Id, ResultTimeout); }
            catch (Exception) { }
            return PopupResultText.ForBlocker(req.Reason, a, res, Path.GetFileName(req.Path));
        }

        public void ShowResult(string text, int ms)
        {
            // Null or empty text closes the window at once, which is where AnswerAndWait's null
            // from a missing store leads.
            if (string.IsNullOrEmpty(text)) { Close(); return; }
            Actions.Visibility = Visibility.Collapsed;
            ResultLine.Text = text;
            ResultBox.Visibility = Visibility.Visible;
            // Any positive duration starts a one-shot timer that closes the window; 0 or less
            // leaves it open.
            if (ms <= 0) { return; }
            var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
            t.Tick += (s, e) => { t.Stop(); Close(); };
            t.Start();
        }

        private void NotSpyware_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing once an answer has been given, and in the parameterless constructor,
            // where there is no request.
            if (_request == null || _done) { return; }
            var det = new DetectionRef
            {
                Name = _request.Detection,
                Path = _request.Path,
                Md5 = _request.Md5,
                Sha256 = _request.Sha256,
                Source = "blocker",
                SuspiciousNew = true,
            };
            var asking = Loc.T("Engine.FalsePositive.Dialog.Paused");
            var r = NotSpywareWindow.Ask(this, det, asking);
            // Submitted or Ignored turns the button off so the same detection is not sent twice;
            // any other result leaves it usable.
            if (r == FpResult.Submitted || r == FpResult.Ignored) { NotSpywareBtn.IsEnabled = false; }
        }

        private void Block_Click(object sender, RoutedEventArgs e) { Answer(false); }
        private void Allow_Click(object sender, RoutedEventArgs e) { Answer(true); }
        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }

        [DllImport("shell32.dll")]
        private static extern int SHQueryUserNotificationState(out int state);

        /// <summary>
        /// True only when SHQueryUserNotificationState returns 0 (success) and reports state 2, 3
        /// or 4; a failed call, including an exception, counts as no full-screen app.
        /// </summary>
        public static bool FullScreenAppRunning()
        {
            try
            {
                int st;
                return SHQueryUserNotificationState(out st) == 0
                    && (st == 2 || st == 3 || st == 4);
            }
            catch (Exception) { return false; }
        }

        public static AlertPopupWindow PopupFor(BlockerStore store, BlockerAlertRequest req)
        {
            AlertContent content;
            // The matched tool's name labels the remote-access content; with no match, the file
            // name is used.
            var tool = Services.SecurityExtras.RemoteAccessWatch.Match(req.Path);
            if (req.Reason == "Lock Mode")
            {
                content = AlertContent.LockMode(req.Path, req.Flags);
            }
            else
            {
                content = AlertContent.RemoteAccess(
                    (tool != null ? tool.Name : null) ?? Path.GetFileName(req.Path),
                    Loc.T("Alerts.Remote.DetailJustStarted"));
            }
            content.StartedBy = ParentProcess.StartedByText(req);
            return new AlertPopupWindow(content)
            {
                Act = choice =>
                {
                    // Popup answers are always remembered. For Lock Mode, choice 1 blocks and
                    // every other choice allows, and choice 3 also turns Lock Mode off. Otherwise
                    // only choice 2 allows, and choice 1 blocks and removes the program.
                    var a = new BlockerAlertAnswer { Id = req.Id, Remember = true };
                    if (req.Reason == "Lock Mode")
                    {
                        a.Allow = choice != 1;
                        a.TurnOffLockMode = choice == 3;
                    }
                    else
                    {
                        a.Allow = choice == 2;
                        a.RemoveProgram = choice == 1;
                    }
                    return new PopupOutcome(AnswerAndWait(store, req, a), PopupResultText.DisplayMs(a));
                },
            };
        }

        public static void RunStandalone(string id)
        {
            try
            {
                // A localization failure is only traced, so the alert still shows.
                Loc.Init(new RegistryLanguageSetting(),
                    m => System.Diagnostics.Trace.WriteLine(m));
            }
            catch (Exception ex) { System.Diagnostics.Trace.WriteLine("[Loc] alert init: " + ex.Message); }
            var store = new BlockerStore();
            var req = store.ReadRequest(id);
            // With no request for the id there is nothing to ask, and the method returns without
            // showing any window.
            if (req == null) { return; }
            // Polls every 5 seconds while a full-screen app runs and gives up after 4 hours, so
            // the alert is not held back for ever.
            var until = DateTime.UtcNow.AddHours(4);
            while (FullScreenAppRunning() && DateTime.UtcNow < until)
            {
                System.Threading.Thread.Sleep(5000);
            }
            // The request is read again after the wait; if it is gone by then, no alert is shown.
            if (store.ReadRequest(id) == null) { return; }
            // OnMainWindowClose ends Run when the window passed to it closes, whether by the
            // result timer, the close button or empty text.
            var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose };
            if (req.Reason == "Lock Mode" || req.Reason == "Remote access")
            {
                app.Run(PopupFor(store, req));
                return;
            }
            var win = new BlockerAlertWindow(store, req);
            app.Run(win);
        }
    }
}
