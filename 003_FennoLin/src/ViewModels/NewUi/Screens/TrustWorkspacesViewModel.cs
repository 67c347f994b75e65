/*
 * Builds view models that hand display-ready strings and flags to several screens, and static
 * CreateSample methods fill each one with fixed sample content. Text comes from Loc: T takes a
 * plain key, F fills a key with arguments, and P picks a key's wording by a count. Most properties
 * are plain auto-properties, set once before the view binds. Only the few backed by SetProperty
 * raise change notifications. The process list is the one screen with live state: it keeps a full
 * list and a derived shown list, and Apply rebuilds the shown list whenever the search, the sort
 * or the list changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Prism.Mvvm;
using Services;
using Services.Localization;
using Services.TrustRating;
using Services.Utils;
using FennoLin.ViewModels.NewUi.Live;

namespace FennoLin.ViewModels.NewUi.Screens
{
    public static class TrustWords
    {
        // The view binds TrustText; the known trust levels are localized here,
        // anything else goes through TrustRating.TrustDisplay.
        public static string Of(string trust)
        {
            // The single ellipsis character and three separate dots both map to the same Checking
            // label, so either spelling shows the same text. Any value not listed falls through to
            // TrustDisplay.LabelText.
            switch (trust)
            {
                case "Safe": return Loc.T("Secure.Trust.Safe");
                case "Unknown": return Loc.T("Secure.Trust.Unknown");
                case "Suspicious": return Loc.T("Secure.Trust.Suspicious");
                case "Setting": return Loc.T("Secure.Trust.Setting");
                case "Checking…":
                case "Checking...": return Loc.T("Secure.Trust.Checking");
                default: return TrustDisplay.LabelText(trust);
            }
        }
    }

    /// <summary>
    /// A process-list row. Cpu and Trust notify on change, while Name, Path and Memory are set once
    /// when the row is built. Data holds whatever object the caller attaches and is not read here.
    /// </summary>
    public class ProcessRow : BindableBase
    {
        public object Data { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        private string _cpu;
        public string Cpu { get { return _cpu; } set { SetProperty(ref _cpu, value); } }
        public string Memory { get; set; }
        private string _trust;
        /// <summary>
        /// SetProperty returns true only when the value actually changed, so TrustText is re-raised
        /// only then. TrustText has no setter of its own, so without this the view would keep the
        /// old label.
        /// </summary>
        public string Trust { get { return _trust; } set { if (SetProperty(ref _trust, value)) RaisePropertyChanged("TrustText"); } }
        public string TrustText { get { return TrustWords.Of(_trust); } }
    }

    public class ProcessMonViewModel : BindableBase
    {
        /// <summary>
        /// _all holds every row. _shown is the filtered and ordered copy and stays null until Apply
        /// first runs.
        /// </summary>
        private List<ProcessRow> _all = new List<ProcessRow>();
        private List<ProcessRow> _shown;

        public List<ProcessRow> Processes
        {
            // Until Apply runs, the getter hands out _all itself, which is how the Add calls in
            // CreateSample land in the full list.
            get { return _shown ?? _all; }
            // A null list becomes an empty one so Apply can always enumerate _all. The new list is
            // filtered and ordered at once.
            set { _all = value ?? new List<ProcessRow>(); Apply(); }
        }
        private string _search;
        /// <summary>
        /// Unlike Selected, there is no equality check here, so every assignment re-filters and
        /// raises Processes.
        /// </summary>
        public string Search { get { return _search; } set { _search = value; Apply(); } }
        private int _sort;
        private bool _userSorted;
        private ProcessRow _sel;
        public ProcessRow Selected { get { return _sel; } set { SetProperty(ref _sel, value); } }
        /// <summary>
        /// Any assignment, even of the current value, sets _userSorted, and nothing clears it. Once
        /// the user sorts, the given order is never restored.
        /// </summary>
        public int SortIndex { get { return _sort; } set { _sort = value; _userSorted = true; Apply(); } }

        private void Apply()
        {
            // Each row's name and path are passed with the search text to ListTools.Matches.
            // ToList then fixes the result into a new list, so Processes is raised explicitly
            // rather than through SetProperty. For example, with KeepGivenOrder true and no sort
            // picked, a search keeps the matching rows in their original sequence. After SortIndex
            // is set, the rows come back from ListTools.ByTrust with Trust and Name as keys.
            var filtered = _all.Where(r => ListTools.Matches(_search, r.Name, r.Path));
            // The given order is kept until the user picks a sort.
            _shown = (KeepGivenOrder && !_userSorted
                ? filtered
                : ListTools.ByTrust(filtered, _sort, r => r.Trust, r => r.Name)).ToList();
            RaisePropertyChanged("Processes");
        }

        /// <summary>
        /// Only Apply reads this. Changing it alone does not re-run Apply, so it takes effect at
        /// the next search, sort or list assignment.
        /// </summary>
        public bool KeepGivenOrder { get; set; }

        public ICommand BackCommand { get; set; }
        public ICommand RefreshCommand { get; set; }
        public ICommand EndProcessCommand { get; set; }

        /// <summary>
        /// Each sample entry is one pipe-separated string, split into name, path, CPU, memory and
        /// trust in that order. A string with fewer than five fields would throw on indexing.
        /// </summary>
        public static ProcessMonViewModel CreateSample(bool pro)
        {
            var m = new ProcessMonViewModel();
            foreach (var p in new[]
            {
                "chrome.exe|C:\\Program Files\\Google\\Chrome\\Application\\chrome.exe|4.2%|1.8 GB|Safe",
                "explorer.exe|C:\\Windows\\explorer.exe|0.1%|98 MB|Safe",
                "discord.exe|C:\\Users\\Alex\\AppData\\Local\\Discord\\app-1.0.9038\\discord.exe|1.8%|412 MB|Safe",
                "svchost.exe|C:\\Windows\\System32\\svchost.exe|0.3%|45 MB|Safe",
                "updater_service.exe|C:\\ProgramData\\UpdaterService\\updater_service.exe|2.1%|78 MB|Unknown",
                "helper_x64.exe|C:\\Users\\Alex\\AppData\\Roaming\\Helper\\helper_x64.exe|5.7%|134 MB|Unknown",
                "sysmon32.exe|C:\\Users\\Alex\\AppData\\Local\\Temp\\sysmon32.exe|12.4%|256 MB|Suspicious",
                "spotify.exe|C:\\Users\\Alex\\AppData\\Roaming\\Spotify\\Spotify.exe|0.8%|287 MB|Safe",
                "opera.exe|C:\\Users\\Alex\\AppData\\Local\\Programs\\Opera\\opera.exe|3.1%|892 MB|Safe"
            })
            {
                var f = p.Split('|');
                // Trust goes through the notifying setter, so TrustText is ready. No Apply runs
                // here, so _shown stays null and the getter keeps returning _all.
                m.Processes.Add(new ProcessRow { Name = f[0], Path = f[1], Cpu = f[2], Memory = f[3], Trust = f[4] });
            }
            return m;
        }
    }

    // The Pro-ended purchase screen.
    public class ProEndedViewModel : BindableBase
    {
        public string Title { get; set; }
        public string Text { get; set; }
        public string KeptText { get; set; }
        public string PrimaryText { get; set; }
        public string SecondaryText { get; set; }
        public ICommand PrimaryCommand { get; set; }
        public ICommand SecondaryCommand { get; set; }
        public ICommand CloseCommand { get; set; }
        /// <summary>
        /// Uses the payment-failed wording and fills the text key with a sample date. The three
        /// commands are DelegateCommands with empty bodies, so the buttons respond without doing
        /// anything.
        /// </summary>
        public static ProEndedViewModel CreateSample()
        {
            var m = new ProEndedViewModel();
            m.Title = Loc.T("Home.ProEnded.Title.PaymentFailed");
            m.Text = Loc.F("Home.ProEnded.Text.PaymentFailed", "Nov 12, 2026");
            m.KeptText = Loc.T("Home.ProEnded.Kept");
            m.PrimaryText = Loc.T("Home.ProEnded.Button.UpdateCard");
            m.SecondaryText = Loc.T("Home.ProEnded.Button.NotNow");
            m.PrimaryCommand = new Prism.Commands.DelegateCommand(() => { });
            m.SecondaryCommand = new Prism.Commands.DelegateCommand(() => { });
            m.CloseCommand = new Prism.Commands.DelegateCommand(() => { });
            return m;
        }
    }

    /// <summary>
    /// A network-monitor row with no change notification, so the view sees later edits only when it
    /// reads the row again. Its TrustText goes straight to TrustDisplay.LabelText and not through
    /// TrustWords.
    /// </summary>
    public class NetRow
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string Trust { get; set; }
        public string TrustText { get { return TrustDisplay.LabelText(Trust); } }
        public string Detail { get; set; }
        public string Sent { get; set; }
        /// <summary>
        /// Every row can be blocked unless the caller sets this to false.
        /// </summary>
        public bool CanBlock { get; set; } = true;
        public bool Blocked { get; set; }
    }

    public class NetMonViewModel : BindableBase
    {
        /// <summary>
        /// The counts are kept as ready-made strings and start at "0".
        /// </summary>
        public string Online { get; set; } = "0";
        public string UnknownCount { get; set; } = "0";
        public string BlockedCount { get; set; } = "0";
        public List<NetRow> Programs { get; set; } = new List<NetRow>();
        public List<NetRow> BlockedNotRunning { get; set; } = new List<NetRow>();

        // The "what the highlights mean" cards' flags, built from Loc so they follow the chosen language.
        public List<string> ExampleFlags
        {
            get
            {
                // A new list is built on every read, so the labels follow the language active at
                // that read. A null from AlertWording.SendingTo becomes an empty string, so the
                // list always has three entries.
                return new List<string>
                {
                    Loc.T("Alerts.NetMon.Flag"),
                    AlertWording.SendingTo("SG") ?? "",
                    Loc.T("Alerts.Installed.Today")
                };
            }
        }

        public bool IsPro { get; set; }
        public bool IsFree { get { return !IsPro; } }
        private bool _alerts;
        /// <summary>
        /// The callback runs only on a real change, after the property notification, and receives
        /// the new value. With no subscriber, the null-conditional call does nothing.
        /// </summary>
        public bool AlertsOn { get { return _alerts; } set { if (SetProperty(ref _alerts, value)) AlertsChanged?.Invoke(value); } }
        public Action<bool> AlertsChanged;
        public string Note { get; set; }
        /// <summary>
        /// Computed from the list on each read. Adding to BlockedNotRunning later raises no
        /// notification for this flag.
        /// </summary>
        public bool HasBlockedNotRunning { get { return BlockedNotRunning.Count > 0; } }

        public ICommand BackCommand { get; set; }
        public ICommand GetProCommand { get; set; }
        public ICommand RefreshCommand { get; set; }
        public ICommand BlockCommand { get; set; }
        public ICommand UnblockCommand { get; set; }
        public static NetMonViewModel CreateSample(bool pro)
        {
            // The sample sets _alerts on the field rather than through AlertsOn, so building it
            // neither raises a notification nor calls AlertsChanged.
            var m = new NetMonViewModel { IsPro = pro, _alerts = true, Online = "14", UnknownCount = "1", BlockedCount = "1" };
            m.Programs.Add(new NetRow { Name = "pdf-helper.exe", Path = "C:\\Users\\Alex\\AppData\\Roaming\\pdfhelper\\pdf-helper.exe", Trust = "Suspicious", Detail = "Connects to 185.220.101.4 (Germany) · 2 connections", Sent = "48 MB" });
            m.Programs.Add(new NetRow { Name = "chrome.exe", Path = "C:\\Program Files\\Google\\Chrome\\Application\\chrome.exe", Trust = "Safe", Detail = "Connects to 142.250.74.46 (United States), 151.101.1.140 (United States) · 38 connections", Sent = "212 MB" });
            m.Programs.Add(new NetRow { Name = "OneDrive.exe", Path = "C:\\Program Files\\Microsoft OneDrive\\OneDrive.exe", Trust = "Safe", Detail = "Connects to 13.107.42.12 · 3 connections", Sent = "96 MB" });
            m.Programs.Add(new NetRow { Name = "Spotify.exe", Path = "C:\\Users\\Alex\\AppData\\Roaming\\Spotify\\Spotify.exe", Trust = "Safe", Detail = "Connects to 35.186.224.25 · 4 connections", Sent = "3 MB" });
            m.Programs.Add(new NetRow { Name = "Discord.exe", Path = "C:\\Users\\Alex\\AppData\\Local\\Discord\\app-1.0.9175\\Discord.exe", Trust = "Safe", Detail = "Connects to 162.159.135.234 · 6 connections", Sent = "1 MB", Blocked = false });
            // A blocked entry with an empty trust value goes into the not-running list, which
            // makes HasBlockedNotRunning true.
            m.BlockedNotRunning.Add(new NetRow { Name = "toolbar-updater.exe", Path = "C:\\Program Files (x86)\\FreeToolbar\\toolbar-updater.exe", Trust = "", Blocked = true });
            return m;
        }
    }

    // ---- Secrets & Passwords -----------------------------------------------
    public class SecretsAlertRow
    {
        public string Id { get; set; }
        public string Program { get; set; }
        public string Path { get; set; }
        public string Trust { get; set; }
        public string TrustText { get { return TrustDisplay.LabelText(Trust); } }
        public string When { get; set; }
        public string ReadLine { get; set; }  // "Read your: browser passwords, …"
        public string FromLine { get; set; }  // "From: … · file dated …"
        public List<string> Checklist { get; set; } = new List<string>();
        /// <summary>
        /// Open, IsBlocked and IsAllowed are plain flags for the view to read. Result holds the
        /// outcome wording, as the allowed row in the sample shows.
        /// </summary>
        public bool Open { get; set; }
        public string Result { get; set; }
        public bool IsBlocked { get; set; }
        public bool IsAllowed { get; set; }
    }

    public class SecretFileRow
    {
        public string File { get; set; }
        public string Path { get; set; }
        public string Detail { get; set; }
        /// <summary>
        /// Masked is display text standing in for the found value. In the samples it keeps a few
        /// leading characters followed by dots.
        /// </summary>
        public string Masked { get; set; }
    }

    public class SecretsViewModel : BindableBase
    {
        public bool IsPro { get; set; }
        public bool IsFree { get { return !IsPro; } }
        public List<SecretsAlertRow> Alerts { get; set; } = new List<SecretsAlertRow>();
        public string DecoyLine { get; set; }
        /// <summary>
        /// Formats three named items, joins them with commas and places them in the ReadLine key.
        /// It is recomputed on each read, so it follows the current language.
        /// </summary>
        public string ExampleReadLine { get { return Loc.F("Secure.Secrets.ReadLine", string.Join(", ", new[] { Loc.F("Secure.Secrets.Named.Passwords", "Chrome"), Loc.F("Secure.Secrets.Named.Cookies", "Chrome"), Loc.F("Secure.Secrets.Named.Wallet", "MetaMask") })); } } // "Read your: …"
        public List<string> ExampleFlags { get { return new List<string> { ExampleReadLine, Loc.T("Alerts.Installed.Today") }; } } // the intro's highlight cards

        private string _scanText;
        public string ScanText { get { return _scanText; } set { SetProperty(ref _scanText, value); } }
        private bool _scanning;
        /// <summary>
        /// CanScan is derived from Scanning, so it is raised here, only when Scanning really
        /// changes. Anything bound to CanScan sees the opposite value as soon as a scan starts or
        /// stops.
        /// </summary>
        public bool Scanning { get { return _scanning; } set { if (SetProperty(ref _scanning, value)) RaisePropertyChanged("CanScan"); } }
        public bool CanScan { get { return !_scanning; } }

        /// <summary>
        /// An ObservableCollection with no setter, so scan results are added or cleared in place
        /// and the view follows. Alerts, by contrast, is a plain list whose changes raise nothing.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<SecretFileRow> Found { get; } = new System.Collections.ObjectModel.ObservableCollection<SecretFileRow>();
        public bool NoAlerts { get { return Alerts.Count == 0; } }

        public ICommand BackCommand { get; set; }
        public ICommand GetProCommand { get; set; }
        public ICommand BlockCommand { get; set; }   // param = row Id
        public ICommand AllowCommand { get; set; }   // param = row Id
        public ICommand ScanCommand { get; set; }
        public ICommand ShowFileCommand { get; set; }
        /// <summary>
        /// Passes 3 to Loc.P so the decoy line takes the wording for that count. The first alert
        /// starts open with a two-item checklist, and the second is already allowed and carries its
        /// Result text.
        /// </summary>
        public static SecretsViewModel CreateSample(bool pro)
        {
            var m = new SecretsViewModel { IsPro = pro, DecoyLine = Loc.P("Secure.Secrets.Decoys", 3) };
            m.Alerts.Add(new SecretsAlertRow { Id = "1", Program = "free-cleaner.exe", Path = "C:\\Users\\Alex\\Downloads\\free-cleaner.exe", Trust = "Suspicious", When = "Today 21:14", Open = true,
                ReadLine = Loc.F("Secure.Secrets.ReadLine", "browser passwords and cookies, SSH keys, decoy files"),
                FromLine = Loc.F("Secure.Secrets.From", "files-download.example") + " · " + Loc.F("Secure.Secrets.FileDate", "Dec 1") });
            m.Alerts[0].Checklist.Add(Loc.T("Secure.Secrets.Check.Browser"));
            m.Alerts[0].Checklist.Add(Loc.T("Secure.Secrets.Check.Ssh"));
            m.Alerts.Add(new SecretsAlertRow { Id = "2", Program = "sync-tool.exe", Path = "C:\\Tools\\sync-tool.exe", Trust = "Unknown", When = "Nov 28",
                ReadLine = Loc.F("Secure.Secrets.ReadLine", ".env files"),
                IsAllowed = true, Result = Loc.T("Secure.Secrets.Allowed") });
            // Written to the field rather than ScanText because nothing is bound yet. The count 2
            // given to Loc.P matches the two rows added to Found.
            m._scanText = Loc.P("Secure.Secrets.ScanFound", 2);
            m.Found.Add(new SecretFileRow { File = "notes.txt", Path = "C:\\Users\\Alex\\Desktop\\notes.txt",
                Detail = Loc.F("Secure.Secrets.ScanRow", 12, Loc.T("Secure.Secrets.Found.Aws")), Masked = "AKIA••••••••" });
            m.Found.Add(new SecretFileRow { File = ".env", Path = "C:\\Users\\Alex\\source\\shop\\.env",
                Detail = Loc.F("Secure.Secrets.ScanRow", 3, Loc.T("Secure.Secrets.Found.Password")), Masked = "hunt••••••••" });
            return m;
        }
    }

    // ---- Game Boost Report -------------------------------------------------
    public class GameCauseRow
    {
        public string Text { get; set; }
        public string FixText { get; set; }
        public string Fix { get; set; }     // mode id, e.g. sleep | heat
        public string Tip { get; set; }
    }

    public class GameHistoryRow
    {
        public string Id { get; set; }
        public string Game { get; set; }
        public string When { get; set; }
        public string Detail { get; set; }
    }

    public class GameReportViewModel : BindableBase
    {
        public bool IsPro { get; set; }
        public bool IsFree { get { return !IsPro; } }
        public bool HasReport { get; set; }
        /// <summary>
        /// True only for a Pro user who has no report yet. A free user gets false here and sees
        /// IsFree instead, so the two states never show together.
        /// </summary>
        public bool NoReport { get { return IsPro && !HasReport; } }
        public string EmptyText { get; set; }

        public string Game { get; set; }
        public string Played { get; set; }
        public string AvgFps { get; set; }
        public string Lows { get; set; }
        public string Stutters { get; set; }
        public string GpuTemp { get; set; }
        /// <summary>
        /// Null and empty both count as having no temperature.
        /// </summary>
        public bool HasGpuTemp { get { return !string.IsNullOrEmpty(GpuTemp); } }
        public PointCollection Chart { get; set; } // the FPS line, higher = faster
        /// <summary>
        /// Maps FPS samples onto a 560 by 90 area. The x values spread the points evenly from 0 to
        /// 560. The y values are flipped because screen y grows downward, so a higher FPS draws
        /// higher.
        /// </summary>
        public void SetChart(IList<double> fps)
        {
            Chart = new PointCollection();
            // With fewer than two samples, fps.Count - 1 would be zero or negative, so an empty
            // chart is returned instead. That chart is frozen like the full one, which makes it
            // read-only and usable from any thread.
            if (fps == null || fps.Count < 2) { Chart.Freeze(); return; }
            // The top of the scale is at least 30 FPS, so a run of low values does not fill the
            // whole height, and 10% headroom is added on top. For example, a peak of 100 gives a
            // top of 110, so 100 FPS sits at y about 8.2 and 55 FPS at y 45. If every value is 10,
            // the top is 33 and each point sits at y about 62.7.
            var max = Math.Max(30, fps.Max()) * 1.1;
            for (var i = 0; i < fps.Count; i++)
                Chart.Add(new Point(i * 560.0 / (fps.Count - 1), 90.0 - Math.Min(90.0, fps[i] / max * 90.0)));
            Chart.Freeze();
        }
        public List<GameCauseRow> Causes { get; set; } = new List<GameCauseRow>();
        public bool NoCauses { get { return Causes.Count == 0; } }
        public string ModeEffect { get; set; }

        public List<GameHistoryRow> History { get; set; } = new List<GameHistoryRow>();
        public bool HasHistory { get { return History.Count > 0; } }

        private string _tip;
        /// <summary>
        /// Tip notifies on change, unlike the report fields, which are set once.
        /// </summary>
        public string Tip { get { return _tip; } set { SetProperty(ref _tip, value); } }

        public ICommand BackCommand { get; set; }
        public ICommand GetProCommand { get; set; }
        public ICommand FixCommand { get; set; }   // param = a cause's Fix
        public ICommand SaveImageCommand { get; set; }
        public ICommand ShowCommand { get; set; }  // param = a history row's Id
        public static GameReportViewModel CreateSample(bool pro)
        {
            // HasReport follows pro, so the free sample has no report and NoReport stays false for
            // it.
            var m = new GameReportViewModel { IsPro = pro, HasReport = pro, Game = "Cyber Racer 2", Played = "Today 20:31 · 74 min",
                AvgFps = "92", Lows = "41", Stutters = "17", GpuTemp = "86°C" };
            var rnd = new Random(3);
            // The seed of 3 makes the random part the same on every run. Of the 60 samples,
            // indices 22 and 23 drop to 31, indices 41 to 47 sit between 70 and 74, and the rest
            // fall between 88 and 97, because Next(n) returns 0 up to n minus 1.
            m.SetChart(Enumerable.Range(0, 60).Select(i => i == 22 || i == 23 ? 31.0 : i > 40 && i < 48 ? 70 + rnd.Next(5) : 88 + rnd.Next(10)).ToList());
            // Fix carries the mode id that the view later passes to FixCommand.
            m.Causes.Add(new GameCauseRow { Text = Loc.F("Optimize.Game.Cause.ProgramCpu", "OneDrive", 38, "21:14", 31), FixText = Loc.T("Optimize.Game.Fix.Sleep"), Fix = "sleep" });
            m.Causes.Add(new GameCauseRow { Text = Loc.F("Optimize.Game.Cause.GpuHeat", 86, 6), FixText = Loc.T("Optimize.Game.Fix.Heat"), Fix = "heat" });
            m.ModeEffect = Loc.F("Optimize.Game.ModeEffect", 94, 4, 86, 3);
            m.History.Add(new GameHistoryRow { Id = "a", Game = "Cyber Racer 2", When = "Nov 29", Detail = Loc.F("Optimize.Game.HistoryRow", 95, 58, 3) });
            m.History.Add(new GameHistoryRow { Id = "b", Game = "Stone Keep", When = "Nov 27", Detail = Loc.F("Optimize.Game.HistoryRow", 144, 97, 0) });
            return m;
        }
    }

    // ---- Shared Program Issues base ----------------------------------------
    public class ProgramIssueRow : BindableBase
    {
        public object Data { get; set; }
        /// <summary>
        /// Rows start checked, so every item counts as selected until the user unchecks it.
        /// </summary>
        private bool _isChecked = true;
        public bool IsChecked { get { return _isChecked; } set { SetProperty(ref _isChecked, value); } }
        public string Name { get; set; }
        public string Detail { get; set; }
        public string Evidence { get; set; }
        public string Status { get; set; }
        public string Action { get; set; }
    }

    // Shared by the startup items and the extra program copies screens.
    public class ProgramIssuesViewModel : BindableBase
    {
        public string Title { get; set; }
        public string Count { get; set; }
        public string Description { get; set; }
        public string Note { get; set; }
        public string StatusHeader { get; set; }
        /// <summary>
        /// Read from Loc once, at construction, so it keeps the language that was active when the
        /// view model was made.
        /// </summary>
        public string ActionHeader { get; set; } = Loc.T("Scan.Programs.Header.Action");
        public List<ProgramIssueRow> Rows { get; set; } = new List<ProgramIssueRow>();
        private string _selected;
        public string SelectedSummary { get { return _selected; } set { SetProperty(ref _selected, value); } }

        public ICommand BackCommand { get; set; }
        public ICommand CleanCommand { get; set; }
        public ICommand UncheckAllCommand { get; set; }

        /// <summary>
        /// Builds the startup-items sample. SampleCopies supplies the other list this class serves.
        /// </summary>
        public static ProgramIssuesViewModel CreateSample(bool pro)
        {
            return SampleStartup();
        }

        // Sample: startup items.
        public static ProgramIssuesViewModel SampleStartup()
        {
            // Count and SelectedSummary both use 3, matching the three rows added below.
            // SelectedSummary gets zero, a formatted zero size and that total.
            var m = new ProgramIssuesViewModel
            {
                Title = NewUiController.CatName("unusedstartup"),
                Count = Loc.P("Scan.Programs.Count", 3),
                StatusHeader = Loc.T("Scan.Programs.Header.LastUsed"),
                Description = Loc.T("Scan.Programs.Startup.Description"),
                Note = Loc.T("Scan.Programs.Startup.Note"),
                SelectedSummary = ResultRows.SelectedSummary(0, NewUiController.FormatBytes(0), 3)
            };
            // One localized action label is shared by all three rows.
            var act = Loc.T("Scan.Programs.Startup.Action");
            m.Rows.Add(new ProgramIssueRow { Name = "Spotify", Detail = Loc.F("Scan.Programs.Startup.Detail", "Spotify AB", @"C:\Users\Alex\AppData\Roaming\Spotify\Spotify.exe"), Evidence = "Last used 5 months ago (DraleRel's usage history on this PC)", Status = "5 months ago", Action = act });
            m.Rows.Add(new ProgramIssueRow { Name = "Steam", Detail = Loc.F("Scan.Programs.Startup.Detail", "Valve Corp.", @"C:\Program Files (x86)\Steam\steam.exe"), Evidence = "Last started 3 months ago (Windows' record of program starts); not used since", Status = "3 months ago", Action = act });
            m.Rows.Add(new ProgramIssueRow { Name = "Zoom", Detail = Loc.F("Scan.Programs.Startup.Detail", "Zoom Video Communications, Inc.", @"C:\Users\Alex\AppData\Roaming\Zoom\bin\Zoom.exe"), Evidence = "Not used in 74 days (DraleRel's usage history on this PC)", Status = "Not used in 74 days", Action = act });
            return m;
        }

        // Sample: extra program copies.
        public static ProgramIssuesViewModel SampleCopies()
        {
            // Count and SelectedSummary both use 2, matching the two rows added below.
            var m = new ProgramIssuesViewModel
            {
                Title = NewUiController.CatName("extracopies"),
                Count = Loc.P("Scan.Programs.Count", 2),
                StatusHeader = Loc.T("Scan.Programs.Header.Copies"),
                Description = Loc.T("Scan.Programs.Copies.Description"),
                Note = Loc.T("Scan.Programs.Copies.Note"),
                SelectedSummary = ResultRows.SelectedSummary(0, NewUiController.FormatBytes(0), 2)
            };
            // The action count is the running copies minus the one kept: 6 copies give 5 here, and
            // 2 give 1 in the next row. The size is 410 × 1,048,576 = 429,916,160 bytes, and the L
            // suffix keeps that product a long.
            m.Rows.Add(new ProgramIssueRow { Name = "Greenshot", Detail = @"C:\Program Files\Greenshot\Greenshot.exe", Evidence = "6 copies running · Clean closes 5 extra copies and keeps one",
                Status = Loc.P("Scan.Programs.Copies.StatusSize", 6, NewUiController.FormatBytes(410L * 1048576)), // 410 MB
                Action = Loc.P("Scan.Programs.Copies.Action", 5) });
            m.Rows.Add(new ProgramIssueRow { Name = "Notepad++", Detail = @"C:\Program Files\Notepad++\notepad++.exe", Evidence = "2 copies running · Clean closes 1 extra copy and keeps one",
                Status = Loc.P("Scan.Programs.Copies.StatusSize", 2, NewUiController.FormatBytes(38L * 1048576)), // 38 MB
                Action = Loc.P("Scan.Programs.Copies.Action", 1) });
            return m;
        }
    }

    /// <summary>
    /// An entry in a removed-items list. HasLocation and HasWhy are false for both null and empty
    /// strings, so either counts as absent.
    /// </summary>
    public class RemovedListItem
    {
        public string Name { get; set; }
        public string Location { get; set; }
        public string Amount { get; set; }
        public string Why { get; set; }
        public bool HasLocation { get { return !string.IsNullOrEmpty(Location); } }
        public bool HasWhy { get { return !string.IsNullOrEmpty(Why); } }
    }

    /// <summary>
    /// Groups removed items under one title and keeps their total as a display string.
    /// </summary>
    public class RemovedListGroup
    {
        public string Title { get; set; }
        public string Total { get; set; }
        public List<RemovedListItem> Items { get; set; } = new List<RemovedListItem>();
    }
}
