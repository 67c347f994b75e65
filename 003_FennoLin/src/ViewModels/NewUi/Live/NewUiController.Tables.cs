/*
 * Runs the main-screen controller's one-off notice after an app update, sweeps old Windows
 * installations and update caches, and holds the static lookup tables the rest of the class reads.
 * The update notice runs on a background task. It waits out any moment when a popup would disturb,
 * re-checks its state, then starts a scan whose callback builds the overlay from the category
 * counts. Windows cleanup turns scan items into result rows that keep the original item in Data,
 * so cleaning can hand the same objects back and record each outcome in _tally. The tables map
 * settings flags to item names, screen keys to feature flags and navigation sections, and category
 * keys to their texts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Prism.Commands;
using Prism.Mvvm;
using Services;
using Services.Admin;
using Services.Definitions;
using Services.Infrastructure;
using Services.Localization;
using Services.Models;
using Services.Modes;
using Services.Utils;
using Services.WindowsCleanup;
using FennoLin.ViewModels;
using FennoLin.ViewModels.NewUi.Screens;

namespace FennoLin.ViewModels.NewUi.Live
{
    /// <summary>Wires the redesigned button-down UI onto the real scan/repair engine.</summary>
    public partial class NewUiController : BindableBase
    {
        /// <summary>What Live draws over the current screen (a modal).</summary>
        public object Overlay { get => _overlay; set => SetProperty(ref _overlay, value); }

        #region "What's new" update notice — what changed, and what the scan found for this PC

        /// <summary>
        /// After an update we owe one notice: what's new in this version, and what a
        /// scan found on THIS PC. Pro gets no notice.
        /// </summary>
        void StartUpdateNotice()
        {
            // Pending gives null when no notice is owed, so nothing below runs and nothing is
            // marked.
            var ver = Services.AppUpdate.UpdateNotice.Pending();
            if (ver == null) return;
            // Every path that decides against the notice calls MarkShown, so the same version is
            // not offered again on the next start.
            if (IsPro || !Services.FeatureFlags.IsOn("scan")) { Services.AppUpdate.UpdateNotice.MarkShown(); return; }
            if (!Services.Settings.NotifySettings.Load().WhatsNew) { Services.AppUpdate.UpdateNotice.MarkShown(); return; }

            // Wait until a popup won't disturb, then scan.
            Task.Run(() =>
            {
                // This whole wait happens on a worker task, so the caller returns at once and the
                // UI is never held up by the sleeps.
                Thread.Sleep(TimeSpan.FromSeconds(20));            // let start-up housekeeping settle first
                // The deadline caps the polling. At one check every 30 seconds, 8 hours is at most
                // 960 checks, after which the scan goes ahead even if a popup would still disturb.
                var patience = DateTime.UtcNow.AddHours(8);        // not forever
                while (DateTime.UtcNow < patience && !PopupAllowedNow()) Thread.Sleep(TimeSpan.FromSeconds(30));

                // IsPro and the scan state are checked again here because either may have changed
                // during the long wait above.
                Run(() =>
                {
                    if (IsPro || _scan is null) { Services.AppUpdate.UpdateNotice.MarkShown(); return; }
                    // This exit, unlike the others, skips MarkShown and shows nothing, leaving the
                    // notice still pending.
                    if (_scan.IsScanningInProgress || _cleaning) return;   // someone is already scanning — don't fight it

                    // ShowUpdateOverlay is passed to StartScan as a callback, with ver captured,
                    // so the overlay is built from the counts this scan produces.
                    StartScan(null, true, () => ShowUpdateOverlay(ver));
                });
            });
        }

        /// <summary>No notice barges into a full-screen app, Do Not Disturb, or a call.</summary>
        static bool PopupAllowedNow()
        {
            // The checks run in order and stop at the first that says no. If a check throws, the
            // swallowed exception leads to true, so a failing probe never blocks the notice for
            // good.
            try
            {
                if (PCUtils.IsFullScreenAppRunning()) return false;
                if (Services.Utils.BackgroundWork.DoNotDisturbOn()) return false;
                if (Services.Utils.BackgroundWork.CameraOrMicrophoneInUse()) return false;
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Builds the notice from the current category counts. The buttons close it or act on what
        /// was found.
        /// </summary>
        void ShowUpdateOverlay(string version)
        {
            if (IsPro) { Services.AppUpdate.UpdateNotice.MarkShown(); return; }
            // Sums CountOf over the visible categories, skipping Pro-only ones for non-Pro users.
            // For example, 12 junk files plus 3 cookies gives 15.
            var found = VisibleCats().Where(c => !c.ProOnly || IsPro).Sum(c => CountOf(c.Key));

            // found is captured once here, so the action button acts on the count shown, not on a
            // later one.
            var overlay = new UpdateOverlayViewModel
            {
                VersionLine = Loc.F("Options.UpdateOverlay.Version", version),
                Issues = found,
                Detected = Loc.F("Options.UpdateOverlay.Detected", DetectedPhrase()),
                WhatsNew = Services.AppUpdate.UpdateNotice.WhatsNew(null),
                CloseCommand = new DelegateCommand(() => Overlay = null),
                ActionCommand = new DelegateCommand(() =>
                {
                    Overlay = null;
                    // With findings the user goes straight to Results; with none, the button
                    // starts a fresh scan instead.
                    if (found > 0) Go("results", true, true);
                    else StartScan(null);
                }),
            };
            // The notice is marked before it appears, so it counts as shown even if the user
            // closes it at once.
            Services.AppUpdate.UpdateNotice.MarkShown();
            Overlay = overlay;
        }

        /// <summary>"spyware, privacy cookies and junk files" — in the words the check screens use.</summary>
        string DetectedPhrase()
        {
            // Phrases are collected in the order of the Add calls below, and that order is the
            // order they read in the sentence.
            var parts = new List<string>();
            void Add(string phrase, params string[] keys)
            {
                // A phrase is added when any of its category keys has a count above zero. The
                // Contains test stops two keys, or two equal translations, from listing it twice.
                if (keys.Any(k => CountOf(k) > 0) && !parts.Contains(phrase)) parts.Add(phrase);
            }
            // Quick check and the Pro spyware scan share one phrase, so either finding names it.
            Add(Loc.T("Options.UpdateOverlay.Found.Spyware"), "quickcheck", "spyware");
            Add(Loc.T("Options.UpdateOverlay.Found.Privacy"), "cookies", "moreclean");
            Add(Loc.T("Options.UpdateOverlay.Found.Junk"), "junk", "wincleanup");
            // Registry and defrag findings are reported under the same registry phrase.
            Add(Loc.T("Options.UpdateOverlay.Found.Registry"), "registry", "defrag");
            Add(Loc.T("Options.UpdateOverlay.Found.Software"), "software");
            Add(Loc.T("Options.UpdateOverlay.Found.Drivers"), "drivers");
            Add(Loc.T("Options.UpdateOverlay.Found.Dlls"), "dlls");
            // System and internet optimizations are both reported as settings.
            Add(Loc.T("Options.UpdateOverlay.Found.Settings"), "sysopt", "netopt", "unusedstartup", "extracopies");

            // With nothing found the fixed nothing-found text replaces the list.
            if (parts.Count == 0) return Loc.T("Options.UpdateOverlay.Found.Nothing");
            if (parts.Count == 1) return parts[0];
            if (parts.Count == 2) return Loc.F("Options.UpdateOverlay.List.Two", parts[0], parts[1]);
            // For three or more parts, all but the last are joined with the separator and the last
            // fills its own slot. For parts A, B and C the format receives "A, B" (with the local
            // separator) and C.
            return Loc.F("Options.UpdateOverlay.List.Many", string.Join(Loc.T("Options.UpdateOverlay.List.Separator"), parts.Take(parts.Count - 1)), parts.Last());
        }

        #endregion
        #region Windows cleanup — previous Windows installations and the Delivery Optimization cache

        /// <summary>What the sweep found, as rows of the Windows cleanup result.</summary>
        List<ExtraItem> FindWindowsCleanup(CancellationToken t) => NewWindowsCleanup().Scan(t).Select(WinCleanupItem).ToList();

        /// <summary>
        /// Each row keeps the scan item in Data and takes its initial tick from DefaultOn.
        /// </summary>
        static ExtraItem WinCleanupItem(WindowsCleanupItem i)
        {
            // Only this exact handler name gets the previous-installation texts. Any other handler
            // is labelled with the Delivery Optimization texts.
            var windowsOld = i.Handler == "Previous Installations";
            return new ExtraItem
            {
                Name = Loc.T(windowsOld ? "Scan.WinCleanup.WindowsOld.Name" : "Scan.WinCleanup.DeliveryOptimization.Name"),
                Detail = Loc.T(windowsOld ? "Scan.WinCleanup.WindowsOld.Detail" : "Scan.WinCleanup.DeliveryOptimization.Detail"),
                Size = FormatBytes(i.Bytes), Data = i, Checked = i.DefaultOn,
            };
        }

        /// <summary>What the ticked Windows cleanup entries add up to — counted into the Results total.</summary>
        long WinCleanupBytes(bool tickedOnly) =>
            Extra(WinCleanupKey).Where(x => !tickedOnly || x.Checked).Sum(x => (x.Data as WindowsCleanupItem)?.Bytes ?? 0);

        /// <summary>The Clean click for that row: cleans the ticked entries and tallies what each freed.</summary>
        void CleanWindowsCleanup(List<ExtraItem> ticked)
        {
            // Rows whose Data is not a WindowsCleanupItem are dropped here, so only real cleanup
            // items reach CleanChecked.
            var items = ticked.Select(x => x.Data as WindowsCleanupItem).Where(x => x != null).ToList();
            // With nothing ticked, no cleanup object is created at all.
            if (items.Count == 0) return;
            foreach (var r in NewWindowsCleanup().CleanChecked(items))
            {
                // The row is found by reference equality between its Data and the result's item.
                // If no row matches, the handler name stands in as the label.
                var name = ticked.FirstOrDefault(i => i.Data == r.Item)?.Name ?? r.Item.Handler;
                Trace.WriteLine("[windows cleanup] " + r.Item.Handler + ": freed " + r.Freed + " of " + r.Item.Bytes + " bytes" + (r.Error != null ? " (" + r.Error + ")" : ""));
                // Any result with nothing freed is tallied as skipped for missing permissions,
                // whatever the error was. With _tally null, nothing is recorded either way.
                if (r.Freed > 0) _tally?.Removed(WinCleanupKey, name, 1, r.Freed);
                else _tally?.Skipped(WinCleanupKey, name, 1, CleanSkipReason.MissingPermissions, r.Error);
            }
        }

        #endregion
        /// <summary>
        /// The literal double ampersand is swapped for a placeholder character, the single
        /// accelerator marks are removed, and then the placeholder becomes one ampersand. So "Save
        /// &amp;&amp; &amp;Exit" becomes "Save &amp; Exit", and null stays null.
        /// </summary>
        internal static string StripAccelerator(string s) => s?.Replace("&&", "\x01").Replace("&", "").Replace("\x01", "&");

        /// <summary>
        /// These checks are public static delegates, so other code can assign a different check
        /// without changing the places that call it.
        /// </summary>
        public static Func<bool> IsElevated = () => UacUtils.IsProcessElevated;
        public static Func<bool> LicenseServiceAnswers = () => LicenseKeyWriter.ServiceAnswers();
        public static Func<bool> RunningAsAdmin = () => UacUtils.IsProcessElevated;
        /// <summary>
        /// Receives the argument string for the elevated restart and returns that call's bool
        /// answer.
        /// </summary>
        public static Func<string, bool> RestartElevated = args => FennoLin.Utils.StartupSafety.RestartAsAdmin(args);
        /// <summary>
        /// Labels a startup or system entry by its enum name. Because the tests run in order, a
        /// name holding both RunOnce and Startup is labelled RunOnce, not Run.
        /// </summary>
        static string KindText(SystemItemType t)
        {
            var s = t.ToString();
            if (s.Contains("RunOnce")) return Loc.T("Tools.SysReport.Kind.RunOnce");
            if (s.Contains("RunServices")) return Loc.T("Tools.SysReport.Kind.RunServices");
            if (s.Contains("Policies")) return Loc.T("Tools.SysReport.Kind.PoliciesRun");
            // Only names that both start with Registry and contain Startup get the plain Run
            // label.
            if (s.StartsWith("Registry") && s.Contains("Startup")) return Loc.T("Tools.SysReport.Kind.Run");
            if (s == "StartupFolderItem" || s == "StartupItem") return Loc.T("Tools.SysReport.Kind.StartupFolder");
            if (s.StartsWith("IE")) return Loc.T("Tools.SysReport.Kind.IeSetting");
            // The ini-file kinds are returned as file names without translation.
            if (s == "SystemInIShell" || s == "REGSystemIni") return "system.ini";
            if (s.StartsWith("WinIni") || s == "REGWinIni") return "win.ini";
            if (s.StartsWith("WinLogon")) return "Winlogon";
            if (s == "ControlIniSetting") return "control.ini";
            if (s == "TCPIPParameters") return Loc.T("Tools.SysReport.Kind.Network");
            // Fallback that puts a space before each capital that follows a lowercase letter, so a
            // name like ServiceEntry reads "Service Entry". Runs of capitals stay joined, which is
            // why TCPIPParameters is handled above.
            return System.Text.RegularExpressions.Regex.Replace(s, "(?<=[a-z])(?=[A-Z])", " ");
        }
        /// <summary>
        /// DateTime.MinValue here stands for "never happened yet".
        /// </summary>
        static DateTime _defsLastRunUtc = DateTime.MinValue;

        /// <summary>
        /// Each row pairs a settings flag name with an item name, always in that order.
        /// </summary>
        static readonly string[][] RegistryItems = {
            new[]{"IsCOM_ActiveX_OLE_Enabled","ComActiveX"}, new[]{"IsApplicationUninstallEnabled","UninstallEntries"}, new[]{"IsFontEnabled","FontEntries"},
            new[]{"IsSharedDllEntriesEnabled","SharedDlls"}, new[]{"IsFileAssociationsEnabled","FileAssociations"}, new[]{"IsTypeLibrariesEnabled","TypeLibraries"},
            new[]{"IsOtherExplorerMRUsEnabled","ExplorerMrus"}, new[]{"IsSoundAndAudioEnabled","SoundEntries"}, new[]{"IsWindowsStartupItemsEnabled","StartupItems"},
            new[]{"IsFile_Folder_PathReferencesEnabled","PathReferences"}, new[]{"IsProgramShortcutsEnabled","ProgramShortcuts"}, new[]{"IsHelpFilesEnabled","HelpFiles"},
            new[]{"IsApplicationPathsEnabled","AppPaths"},
        };
        /// <summary>
        /// Same flag-name and item-name pairs, for the junk file items.
        /// </summary>
        static readonly string[][] JunkItems = {
            new[]{"IsRecycleBinEnabled","RecycleBin"}, new[]{"IsTemporaryFilesEnabled","TemporaryFiles"}, new[]{"IsWindowsLogFilesEnabled","WindowsLogFiles"},
            new[]{"IsDesktopShortcutsEnabled","DesktopShortcuts"}, new[]{"IsCheckDiskFilesEnabled","CheckDisk"}, new[]{"IsClipboardEnabled","ClipboardFiles"},
            new[]{"IsMemoryDumpFilesEnabled","MemoryDumps"}, new[]{"IsStartMenuShortcutsEnabled","StartMenuShortcuts"}, new[]{"IsRecentDocumentsEnabled","RecentDocuments"},
            new[]{"IsThumbnailCacheEnabled","ThumbnailCache"}, new[]{"IsApplicationCacheEnabled","ApplicationCache"},
        };
        /// <summary>
        /// Browser-cleaning pairs grouped under each browser's label. The item names repeat across
        /// browsers, so the label is what tells them apart.
        /// </summary>
        static readonly Tuple<string, string[][]>[] BrowserItems = {
            Tuple.Create("Chrome", new[]{new[]{"IsChromeInternetCacheEnabled","InternetCache"},new[]{"IsChromeSavedPasswordsEnabled","SavedPasswords"},
                new[]{"IsChromeDownloadHistoryEnabled","DownloadHistory"},new[]{"IsChromeURLHistoryEnabled","UrlHistory"}}),
            Tuple.Create("Firefox", new[]{new[]{"IsFirefoxInternetCacheEnabled","InternetCache"},new[]{"IsFirefoxSavedPasswordsEnabled","SavedPasswords"},
                new[]{"IsFirefoxDownloadHistoryEnabled","DownloadHistory"},new[]{"IsFirefoxURLHistoryEnabled","InternetHistory"}}),
            Tuple.Create("Edge", new[]{new[]{"IsEdgeInternetCacheEnabled","InternetCache"},new[]{"IsEdgeInternetHistoryEnabled","InternetHistory"},
                new[]{"IsEdgeDownloadHistoryEnabled","DownloadHistory"},new[]{"IsEdgeSessionDataEnabled","SessionData"}}),
            Tuple.Create("Brave", new[]{new[]{"IsBraveInternetCacheEnabled","InternetCache"},new[]{"IsBraveSavedPasswordsEnabled","SavedPasswords"},
                new[]{"IsBraveDownloadHistoryEnabled","DownloadHistory"},new[]{"IsBraveURLHistoryEnabled","UrlHistory"}}),
            Tuple.Create("Opera", new[]{new[]{"IsOperaInternetCacheEnabled","InternetCacheOpera"},new[]{"IsOperaSavedPasswordsEnabled","SavedPasswords"},
                new[]{"IsOperaDownloadHistoryEnabled","DownloadHistory"},new[]{"IsOperaURLHistoryEnabled","UrlHistory"}}),
            Tuple.Create("Vivaldi", new[]{new[]{"IsVivaldiInternetCacheEnabled","InternetCache"}}),
            Tuple.Create("Internet Explorer", new[]{new[]{"IsIETemporaryFilesEnabled","TemporaryFiles"},new[]{"IsIEHistoryDataEnabled","HistoryData"},
                new[]{"IsIERecentlyTypedURLsEnabled","TypedUrls"}}),
        };
        /// <summary>
        /// Tracking-cookie flags, each paired with the browser label it belongs to.
        /// </summary>
        static readonly string[][] CookieItems = {
            new[]{"IsChromeTrackingCookiesEnabled","Chrome"}, new[]{"IsEdgeTrackingCookiesEnabled","Edge"}, new[]{"IsFirefoxTrackingCookiesEnabled","Firefox"},
            new[]{"IsOperaTrackingCookiesEnabled","Opera"}, new[]{"IsBraveTrackingCookiesEnabled","Brave"}, new[]{"IsIETrackingCookiesEnabled","Internet Explorer"},
        };
        /// <summary>
        /// The modes offered as cards, in this order.
        /// </summary>
        static readonly Mode[] CardModes = { Mode.Game, Mode.Focus, Mode.Battery };
        /// <summary>
        /// Maps a screen key to the feature flag that gates it. Several scan screens share "scan",
        /// and screens with no entry, such as home or options, are not gated by this table.
        /// </summary>
        static readonly Dictionary<string, string> FeatureOf = new Dictionary<string, string> { { "manual", "scan" }, { "scanning", "scan" }, { "results", "scan" }, { "optimize", "startup" }, { "bgapps", "bgapps" }, { "modes", "modes" }, { "mode", "modes" },
            { "diskhealth", "diskhealth" }, { "dupfinder", "dupfinder" }, { "uninstaller", "uninstaller" }, { "bloatware", "bloatware" }, { "mypc", "mypc" }, { "filerecovery", "filerecovery" }, { "repair", "repair" },
            { "blocker", "blocker" }, { "ransomware", "ransomware" }, { "antitrack", "antitrack" }, { "fileshredder", "fileshredder" }, { "driveshredder", "driveshredder" }, { "processmon", "processmon" }, { "sysreport", "sysreport" },
            { "extensions", "extensions" }, { "notifications", "notifspam" }, { "camera", "cameramic" }, { "account", "accountprotection" }, { "dlls", "missingdlls" }, { "netmon", "networkmonitor" }, { "secrets", "secretsguard" }, { "gamereport", "gamereport" } };
        /// <summary>
        /// Maps a screen key to the navigation section it highlights. Detail, programs and dlls all
        /// fall under the scan section.
        /// </summary>
        static readonly Dictionary<string, string> NavOf = new Dictionary<string, string> {
            { "home", "scan" }, { "manual", "scan" }, { "scanning", "scan" }, { "results", "scan" }, { "detail", "scan" }, { "dlls", "scan" }, { "programs", "scan" }, { "complete", "scan" },
            { "optimize", "optimize" }, { "bgapps", "optimize" }, { "modes", "optimize" }, { "mode", "optimize" }, { "tuneup", "tuneup" }, { "diskhealth", "tuneup" }, { "dupfinder", "tuneup" },
            { "uninstaller", "tuneup" }, { "bloatware", "tuneup" }, { "mypc", "tuneup" }, { "filerecovery", "tuneup" }, { "repair", "tuneup" },
            { "secure", "secure" }, { "blocker", "secure" }, { "ransomware", "secure" }, { "antitrack", "secure" }, { "fileshredder", "secure" }, { "driveshredder", "secure" }, { "processmon", "secure" }, { "sysreport", "secure" },
            { "extensions", "optimize" }, { "notifications", "secure" }, { "camera", "secure" }, { "account", "secure" }, { "netmon", "secure" }, { "secrets", "secure" }, { "gamereport", "optimize" }, { "options", "options" } };
        /// <summary>
        /// DateTime.MinValue stands for "not yet shown".
        /// </summary>
        static DateTime _computersLineAt = DateTime.MinValue;

        /// <summary>How often the licence key service is asked.</summary>
        public static readonly TimeSpan LicenseCheckEvery = TimeSpan.FromDays(1);

        /// <summary>
        /// DateTime.MinValue stands for "no check started yet".
        /// </summary>
        static DateTime _checkStartedUtc = DateTime.MinValue;

        /// <summary>How often, and for how long, we ask the key service whether Pro was bought.</summary>
        public static TimeSpan PaymentPollEvery = TimeSpan.FromSeconds(30), PaymentPollFor = TimeSpan.FromMinutes(15);

        /// <summary>What each check category is called throughout the app + where it lives.</summary>
        public static readonly List<Cat> Cats = new List<Cat>
        {
            new Cat { Key="junk", Id="Junk", LogName="Junk Files", Feature="scan" }, new Cat { Key="cookies", Id="Cookies", LogName="Tracking Cookies", Feature="scan" },
            new Cat { Key="wincleanup", Id="WinCleanup", LogName="Windows cleanup", Feature="wincleanup" }, new Cat { Key="moreclean", Id="MoreClean", LogName="Privacy cleaning", Feature="moreclean" },
            new Cat { Key="registry", Id="Registry", LogName="Registry Cleaner", Feature="scan" },
            new Cat { Key="software", Id="Software", LogName="Software Updater", Feature="scan" },
            new Cat { Key="drivers", Id="Drivers", LogName="Driver Updates", Feature="drivers" },
            new Cat { Key="dlls", Id="Dlls", LogName="Missing DLLs", Feature="missingdlls" },
            new Cat { Key="quickcheck", Id="QuickCheck", LogName="Spyware Quick Check", Feature="quickcheck" },
            new Cat { Key="unusedstartup", Id="UnusedStartup", LogName="Startup programs you don't use", Feature="startup" },
            new Cat { Key="extracopies", Id="ExtraCopies", LogName="Programs running extra copies", Feature="extracopies" },
            new Cat { Key="sysopt", Id="SysOpt", LogName="System Optimizations", Feature="optimizations" }, new Cat { Key="netopt", Id="NetOpt", LogName="Internet Optimizations", Feature="optimizations" },
            new Cat { Key="holes", Id="Holes", LogName="Security Holes", ProOnly=true, Feature="securitychecks" }, new Cat { Key="antivirus", Id="Antivirus", LogName="Antivirus Check", ProOnly=true, Feature="securitychecks" },
            new Cat { Key="firewall", Id="Firewall", LogName="Firewall Check", ProOnly=true, Feature="securitychecks" },
            new Cat { Key="spyware", Id="Spyware", LogName="Spyware Scanner", ProOnly=true, Feature="spywarescan" },
        };

        /// <summary>
        /// Optional drivers: a finding of its own, logged under "Driver Updates".
        /// </summary>
        public static readonly Cat OptionalDriversCat = new Cat { Key = "driversopt", LogName = "Driver Updates", Feature = "optionaldrivers" };

        /// <summary>Each error type by its name; where names repeat, the first type wins.</summary>
        static readonly Dictionary<string, ErrorTypes> TypeByName = ErrorModel.PopulateErrorTypes()
            .GroupBy(kv => kv.Value, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Key, StringComparer.Ordinal);

        /// <summary>
        /// How long the Results screen waits for the optional-drivers verdict.
        /// </summary>
        public static TimeSpan OptionalDriversWait = TimeSpan.FromSeconds(5);

        /// <summary>One Windows Update read at a time.</summary>
        static readonly object _wuaShareGate = new object();

        /// <summary>
        /// Category keys whose fixes need admin rights. They match the dlls category and the
        /// optional-drivers category key.
        /// </summary>
        static readonly string[] AdminOnlyFixes = new[] { "dlls", "driversopt" };

        /// <summary>
        /// Thread-safe and case-insensitive, so keys that differ only in letter case share one size
        /// entry.
        /// </summary>
        static readonly ConcurrentDictionary<string, long> _bloatSizes = new ConcurrentDictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// When the software check answers: refreshes its Results row, and the Software Updates page if it reports on this result.
        /// </summary>
        void OnSoftwareCheckAnswered()
        {
            // The Results row is refreshed only when a finished scan is on screen and no clean is
            // running. A null _scan fails the pattern and counts as not shown.
            var show = _scan is { IsScanningCompleted: true } && !_cleaning && _resultsShown;
            // Logged at Error level on every answer. The try keeps a logging failure from stopping
            // the refresh below.
            try { new LoggerNLog().Error("[scan] software check answered (" + (_scan?.SoftwareUpdateScan?.State.ToString() ?? "none") + "): " + (show ? "Results row refreshed" : "no Results on screen")); } catch { }
            if (show) RefreshResultRow("software");
            var r = _scan?.SoftwareUpdateScan;
            // The Software Updates page is updated only when it was built for this very result
            // object, so a page showing an earlier scan is left alone.
            if (_swupd != null && r != null && ReferenceEquals(_swupdFor, r))
            {
                _swupd.SetWindows(r.Windows, DateTime.UtcNow);
                // Navigating to the page again without history only happens while it is the
                // current screen, which redraws it with the new data.
                if (Current?.Screen == _swupd) Go(SoftwareUpdatesKey, false, false);
            }
        }

        /// <summary>
        /// One check category. Key is what counts and screen lookups use, Id builds the text keys,
        /// LogName labels log entries, and Feature names the feature flag behind it.
        /// </summary>
        public class Cat
        {
            public string Key;
            public string Id;
            public string LogName;
            /// <summary>
            /// When set, the category is left out of non-Pro totals, as in ShowUpdateOverlay.
            /// </summary>
            public bool ProOnly;
            public string Feature;

            /// <summary>
            /// The name is looked up in the localization on each read, built from Id.
            /// </summary>
            public string Name => Loc.T("Scan.Category." + Id + ".Name");

            /// <summary>
            /// ExtraCopies is the one category that reads its description from a second text key.
            /// </summary>
            public string Description => Loc.T(Id == "ExtraCopies" ? "Scan.Category.ExtraCopies.Description2" : "Scan.Category." + Id + ".Description");

            /// <summary>
            /// What Windows already knows for the category without a search: for the drivers, the
            /// devices Device Manager reports as not working; nothing for any other category.
            /// </summary>
            public List<ExtraItem> Found()
            {
                if (Key != "drivers" && Key != OptionalDriversCat.Key) return new List<ExtraItem>();
                return new Services.DriversUpdater.DriversUpdaterService(Get<Services.Interfaces.ILog>()).Problems()
                    .Select(d => new ExtraItem { Name = d.Name, Detail = d.Description, Data = d }).ToList();
            }
        }

        /// <summary>
        /// Sequential layout keeps the fields in this order, matching the native memory-status
        /// structure passed to Windows.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        class MEMORYSTATUSEX
        {
            /// <summary>
            /// The native call needs the length set to the structure's marshalled size before it is
            /// called, so it is set here at construction.
            /// </summary>
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            /// <summary>
            /// Percentage of physical memory in use, from 0 to 100.
            /// </summary>
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }
    }
}
