/*
 * Turns security events into corner popups and carries out the user's answer. AlertContent
 * factories map each kind of event to a heading, text, an item line, flag chips and up to three
 * button captions. AlertPopupWindow copies one AlertContent into its named elements, hides empty
 * parts and pins itself to the bottom-right corner of the work area. A click goes through Done,
 * which runs only once: it reports the button to Answered, then closes or runs Act off the UI
 * thread while a waiting line shows, and ends with Act's PopupOutcome. CloseUnansweredAfter shares
 * the _done flag with Done, so a timeout and a late click never both act.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using Services.Localization;
using Services.Utils;
using Services.SecurityExtras;
using Services.TrustRating;

namespace FennoLin.Views.NewUi
{
    /// <summary>
    /// The popup's constructor reads these fields once, so changing an instance after the popup is
    /// built has no effect on it.
    /// </summary>
    public class AlertContent
    {
        public string Brand = "DraleRel";
        public string Heading;
        public string Lead;             // start of the line
        public string Body;             // rest of the line
        public string ItemName;         // the name of what was asked about
        public string ItemDetail;       // its path or owner, shown underneath
        /// <summary>
        /// Each string becomes one chip in the popup's Flags list; an empty list only hides the
        /// item box if the name, detail and StartedBy are empty too.
        /// </summary>
        public System.Collections.Generic.List<string> Flags
            = new System.Collections.Generic.List<string>();
        public string Safety;           // the reassuring aside
        /// <summary>
        /// Primary and Secondary are always placed on buttons; the third button appears only when
        /// Third is non-empty.
        /// </summary>
        public string Primary, Secondary, Third;
        public bool PrimaryIsRed = true;      // when false, the first button takes the plain primary style
        public string Footer;           // the privacy line
        /// <summary>
        /// When set, it is shown with the item and on its own keeps the item box visible.
        /// </summary>
        public string StartedBy;

        /// <summary>
        /// The item name is the file-name part of path, with the full path shown beneath; null
        /// flags become an empty list and each flag is passed through TrustDisplay.Text.
        /// </summary>
        public static AlertContent LockMode(string path, System.Collections.Generic.IEnumerable<string> flags)
        {
            return new AlertContent()
            {
                Brand    = "DraleRel Lock Mode",
                Heading  = Loc.T("Alerts.LockMode.Heading"),
                Body     = Loc.T("Alerts.LockMode.Body"),
                ItemName = System.IO.Path.GetFileName(path),
                ItemDetail = path,
                Flags    = new System.Collections.Generic.List<string>(
                               (flags ?? new string[0]).Select(TrustDisplay.Text)),
                Primary  = Loc.T("Alerts.LockMode.KeepBlocked"),
                Secondary= Loc.T("Alerts.LockMode.Allow"),
                Third    = Loc.T("Alerts.LockMode.TurnOff"),
            };
        }

        /// <summary>
        /// A null detail falls back to the localized default line; the single flag is always the
        /// localized "new" marker.
        /// </summary>
        public static AlertContent RemoteAccess(string toolName, string detail)
        {
            return new AlertContent
            {
                Heading  = RemoteAccessWatch.Title,
                Lead     = RemoteAccessWatch.Question + " ",   // the tool is named in the item line below
                Body     = RemoteAccessWatch.Warning,
                ItemName = toolName,
                ItemDetail = detail ?? Loc.T("Alerts.Remote.Detail"),
                Flags    = new System.Collections.Generic.List<string> { Loc.T("Alerts.Remote.FlagNew") },
                Primary  = Loc.T("Alerts.Remote.Remove"),
                Secondary= Loc.T("Alerts.Remote.Installed"),
            };
        }

        // A browser extension that changed: new broad permissions, a new owner or a new update URL.
        public static AlertContent ExtensionChanged(ExtensionChange c, string browser)
        {
            // Each kind of change adds its own flag, in this fixed order; a change with none of
            // the three produces no chips.
            var flags = new System.Collections.Generic.List<string>();
            if (c.NewBroadPermissions.Count > 0) flags.Add(Loc.T("Alerts.Extension.FlagPermissions"));
            if (c.OwnerChanged)                  flags.Add(Loc.T("Alerts.Extension.FlagOwner"));
            if (c.UpdateUrlChanged)              flags.Add(Loc.T("Alerts.Extension.FlagUpdateUrl"));

            return new AlertContent
            {
                Heading  = Loc.T("Alerts.Extension.Heading"),
                Body     = Loc.F("Alerts.Extension.Body", c.After.Name),
                ItemName = c.After.Name + " · " + browser,
                ItemDetail = c.Summary,
                Flags    = flags,
                Primary  = Loc.T("Alerts.Extension.Remove"),
                Secondary= Loc.T("Alerts.Extension.Keep")
            };
        }

        public static AlertContent Monitoring(string name, string detail, System.Collections.Generic.IEnumerable<string> flags)
        {
            return new AlertContent
            {
                Heading = Stalkerware.Title,
                Body    = Stalkerware.Body,
                ItemName = name, ItemDetail = detail,
                Flags   = new System.Collections.Generic.List<string>(flags ?? new string[0]),
                Safety  = Stalkerware.Safety,
                Primary = Loc.T("Alerts.Monitoring.Remove"), Secondary = Loc.T("Alerts.Monitoring.NotNow"),
                Footer  = Stalkerware.PrivacyLine
            };
        }

        /// <summary>
        /// Only exactly "Camera" or "Microphone" get their own heading; any other device is
        /// lowercased into the generic heading, and null becomes an empty name there.
        /// </summary>
        public static AlertContent CameraInUse(string device, string app, string trust)
        {
            return new AlertContent
            {
                Heading = device == "Camera" ? Loc.T("Alerts.Camera.HeadingCamera")
                       : device == "Microphone" ? Loc.T("Alerts.Camera.HeadingMicrophone")
                       : Loc.F("Alerts.Camera.HeadingOther", (device ?? "").ToLowerInvariant()),
                Body    = Loc.T("Alerts.Camera.Body"),
                ItemName = System.IO.Path.GetFileName(app), ItemDetail = app,
                Flags   = new System.Collections.Generic.List<string> { TrustWord(trust) },
                Primary = Loc.T("Alerts.Camera.Block"), Secondary = Loc.T("Alerts.Camera.Allow")
            };
        }
        public static AlertContent LowMemory(int percent, System.Collections.Generic.IList<System.Tuple<string, long, int>> top)
        {
            // Item2 is formatted as megabytes: 1536 becomes 1536 / 1024 = 1.5 in the one-decimal
            // GB format, while 900 stays in the MB format; Item3 picks a plural form for the
            // process count.
            var lines = (top ?? new System.Collections.Generic.List<System.Tuple<string, long, int>>())
                .Select(t => Loc.F("Alerts.LowMemory.Item", t.Item1,
                                   t.Item2 >= 1024 ? Loc.F("Tools.Units.GbOneDecimal", t.Item2 / 1024d)
                                                   : Loc.F("Tools.Units.Mb", t.Item2),
                                   Loc.P("Alerts.LowMemory.Processes", t.Item3)))
                .ToList();
            return new AlertContent
            {
                Heading = Loc.T("Alerts.LowMemory.Heading"),
                Body    = Loc.F("Alerts.LowMemory.Body", Loc.F("Tools.Format.Percent", percent)),
                ItemName = lines.FirstOrDefault() ?? "",
                ItemDetail = string.Join("\n", lines.Skip(1)),
                Primary = Loc.T("Alerts.LowMemory.FocusOn"), Secondary = Loc.T("Alerts.LowMemory.See"),
                PrimaryIsRed = false
            };
        }

        public static AlertContent AskUpload(string program)
        {
            return new AlertContent
            {
                Heading = Loc.T("Alerts.AskUpload.Heading"),
                Body = Loc.T("Alerts.AskUpload.Body"),
                ItemName = System.IO.Path.GetFileName(program ?? ""), ItemDetail = program,
                Primary = Loc.T("Alerts.AskUpload.Always"), Secondary = Loc.T("Alerts.AskUpload.Once"), Third = Loc.T("Alerts.AskUpload.Never"),
                Footer = Loc.T("Alerts.AskUpload.Footer"),
                PrimaryIsRed = false
            };
        }
        /// <summary>
        /// Turns the popup's button number into the stored answer; 0 (the ×) or any other number
        /// gives null.
        /// </summary>
        public static string AskUploadChoice(int button)
        {
            switch (button) { case 3: return "never"; case 2: return "once"; case 1: return "always"; default: return null; }
        }

        static string TrustWord(string trust)
        {
            switch (trust) { case "Safe": return Loc.T("Alerts.Trust.Safe"); case "Unknown": return Loc.T("Alerts.Trust.Unknown"); case "Suspicious": return Loc.T("Alerts.Trust.Suspicious"); default: return trust; }
        }
    }

    // What pressing a choice did. The popup stays on screen while this runs, so an action that takes
    // a while does not look like one that did nothing.
    public class PopupOutcome
    {
        /// <summary>
        /// Ms is in milliseconds; a value of 0 or less keeps the line on screen with no closing
        /// timer, as ShowResult shows.
        /// </summary>
        public string Text;          // the closing line; null or empty closes the popup straight away
        public int    Ms = 3000;
        public PopupOutcome() { }
        public PopupOutcome(string text, int ms = 3000) { Text = text; Ms = ms; }
    }

    public partial class AlertPopupWindow : Window
    {
        // The popup never takes the keyboard focus.
        // Fires with the button that was pressed: 1 first, 2 second, 3 third, 0 for the ×.
        public Action<int> Answered;
        /// <summary>
        /// Called on a thread-pool thread with the button number (1 to 3), so it must not touch the
        /// popup's elements; an exception or a null result closes the popup.
        /// </summary>
        public Func<int, PopupOutcome> Act;

        /// <summary>
        /// Stays 0 when the × is pressed or the popup times out.
        /// </summary>
        public int Choice { get; private set; }

        public AlertPopupWindow()
        {
            InitializeComponent();
            NoActivateWindow.Apply(this);
            // Whenever it grows after being placed (wrapped text), glue it to the corner again.
            SizeChanged += (s, e) => { if (IsLoaded && _anchored) Top = SystemParameters.WorkArea.Bottom - ActualHeight - 4; };
        }

        public AlertPopupWindow(AlertContent c) : this()
        {
            Brand.Text = c.Brand; Heading.Text = c.Heading;
            Lead.Text = c.Lead ?? ""; Body.Text = c.Body ?? "";
            ItemName.Text = c.ItemName ?? ""; ItemDetail.Text = c.ItemDetail ?? "";
            Flags.ItemsSource = c.Flags;
            // The item box is collapsed only when the name, detail, flags and StartedBy are all
            // empty.
            if (string.IsNullOrEmpty(c.ItemName) && string.IsNullOrEmpty(c.ItemDetail) && (c.Flags == null || c.Flags.Count == 0) && string.IsNullOrEmpty(c.StartedBy))
                ItemBox.Visibility = Visibility.Collapsed;
            if (!string.IsNullOrEmpty(c.StartedBy)) { StartedBy.Text = c.StartedBy; StartedBy.Visibility = Visibility.Visible; }
            if (!string.IsNullOrEmpty(c.Safety))    { Safety.Text = c.Safety; SafetyBox.Visibility = Visibility.Visible; }
            Primary.Content = c.Primary; Secondary.Content = c.Secondary;
            // Otherwise the first button keeps the style it has in the markup.
            if (!c.PrimaryIsRed) Primary.Style = (Style)FindResource("BtnPrimary");
            if (!string.IsNullOrEmpty(c.Third)) { Third.Content = c.Third; Third.Visibility = Visibility.Visible; }
            if (!string.IsNullOrEmpty(c.Footer)) { Footer.Text = c.Footer; Footer.Visibility = Visibility.Visible; }
            // Glue to the bottom-right corner of the work area, sized to its own height.
            Loaded += (s, e) =>
            {
                // Loaded comes after the first layout, so ActualWidth and ActualHeight are real;
                // for a 1920-wide work area and a 380-wide popup, Left becomes 1920 - 380 - 4 =
                // 1536.
                var wa = SystemParameters.WorkArea;
                Left = wa.Right - ActualWidth - 4;
                Top  = wa.Bottom - ActualHeight - 4;
                // Only a popup without an owner follows its later size changes back to the corner;
                // an owned popup keeps this first position.
                _anchored = Owner == null;
            };
        }

        private bool _anchored;

        /// <summary>
        /// Set by the first answer or the timeout, and never cleared, so each popup acts at most
        /// once.
        /// </summary>
        bool _done;

        void Done(int choice)
        {
            // A second click, or a click after the timeout, is ignored here.
            if (_done) return;
            _done = true;
            Choice = choice;
            // An exception from Answered is swallowed so the popup still closes or goes on to run
            // Act.
            try { Answered?.Invoke(choice); } catch (Exception) { }
            // The × means "not now": nothing to carry out.
            if (choice == 0 || Act == null) { Close(); return; }

            // The action can take real time, so the popup stays and says so.
            Primary.IsEnabled = Secondary.IsEnabled = Third.IsEnabled = false;
            // A duration of 0 starts no timer, so the waiting line stays until Act's outcome
            // replaces it or closes the popup.
            ShowResult(Loc.T("Alerts.Popup.OneMoment"), 0);
            // Act is captured now, so assigning a different Act later does not change what runs
            // for this click.
            var act = Act;
            // Because the task catches everything and returns null, t.Result does not throw;
            // BeginInvoke moves back to the UI thread, since Close and ShowResult touch the
            // window.
            Task.Run(() => { try { return act(choice); } catch (Exception) { return null; } })
                .ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
                {
                    var o = t.Result;
                    // A null outcome or empty text closes the popup without a closing line.
                    if (o == null || string.IsNullOrEmpty(o.Text)) { Close(); return; }
                    ShowResult(o.Text, o.Ms);
                })));
        }

        /// <summary>
        /// Closes an untouched popup once the decision has been waiting this long.
        /// </summary>
        public void CloseUnansweredAfter(TimeSpan after)
        {
            // A DispatcherTimer ticks on the UI thread, the same thread as the click handlers, so
            // the tick and Done never run at the same moment.
            var t = new DispatcherTimer { Interval = after };
            // A timeout leaves Choice at 0, does not call Answered and does not run Act; if the
            // popup was already answered, the tick only stops the timer.
            t.Tick += (s, e) => { t.Stop(); if (!_done) { _done = true; Close(); } };
            t.Start();
        }

        /// <summary>Puts the closing line where the buttons were, and closes after a moment.</summary>
        public void ShowResult(string text, int ms)
        {
            Actions.Visibility = Visibility.Collapsed;
            ResultLine.Text = text;
            ResultBox.Visibility = Visibility.Visible;
            // With no timer, the popup stays until something else closes it.
            if (ms <= 0) return;
            var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
            // The timer is stopped on its first tick, so it closes the window only once.
            t.Tick += (s, e) => { t.Stop(); Close(); };
            t.Start();
        }

        /// <summary>
        /// Button numbers follow the on-screen order: 1 for Primary, 2 for Secondary, 3 for Third.
        /// </summary>
        private void Primary_Click(object sender, RoutedEventArgs e)   { Done(1); }
        private void Secondary_Click(object sender, RoutedEventArgs e) { Done(2); }
        private void Third_Click(object sender, RoutedEventArgs e)     { Done(3); }
        /// <summary>
        /// The × reports 0, which Done treats as "not now" and closes without running Act.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)     { Done(0); }
    }
}
