/*
 * The scan-and-repair view model's shared state: whether the copy is licensed, the new-version
 * popup after a scan, and the state the scan, fix and completion stages share.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Mvvm;
using Services.Localization;
using Services.Models;
using Services;
using Services.Definitions;
using Services.Utils;
using FennoLin.Interfaces.ViewModels;
using FennoLin.ViewModels.Antispyware;

namespace FennoLin.ViewModels
{
    /// <summary>Where one scan category stands in the running scan.</summary>
    internal enum CategoryScanState
    {
        Disabled,
        Enabled,
        Scanning,
        Completed,
        Failed
    }

    /// <summary>What kind of scan produced the results: the full scan, or the test scan.</summary>
    internal enum ScanTypes
    {
        Full,
        Test
    }

    internal partial class ScanRepairViewModel : BindableBase, IScanRepairViewModel, IErrorRemover
    {
        private bool _showNewVersionPopupAfterScan;
        private string _statusMessage;
        private bool _isFreeScan;
        private string _riskNote;

        /// <summary>Taken while the shared software check is looked up or started, so two scans arriving together start one.</summary>
        private readonly object _softwareGate = new object();

        /// <summary>True for a licensed copy; set from the licence check when the view model is made and after an activation.</summary>
        public bool IsActivated
        {
            get { return _isActivated; }
            set { SetProperty(ref _isActivated, value); }
        }

        /// <summary>Set by the update check so the new-version popup shows once the running scan ends.</summary>
        public bool ShowNewVersionPopupAfterScan
        {
            get { return _showNewVersionPopupAfterScan; }
            set { SetProperty(ref _showNewVersionPopupAfterScan, value); }
        }

        /// <summary>The line under the results: what the clean did, with a note on browsers that stayed open.</summary>
        public string StatusMessage
        {
            get { return _statusMessage; }
            set { SetProperty(ref _statusMessage, value); }
        }

        public bool ShowActivation
        {
            get { return _showActivation; }
            set { SetProperty(ref _showActivation, value); }
        }

        public bool ShowActivationCheckbox
        {
            get { return _showActivationCheckbox; }
            set { SetProperty(ref _showActivationCheckbox, value); }
        }

        public bool IsFreeScan
        {
            get { return _isFreeScan; }
            set { SetProperty(ref _isFreeScan, value); }
        }

        public string RiskNote
        {
            get { return _riskNote; }
            set { SetProperty(ref _riskNote, value); }
        }

        /// <summary>The folders and files the user added to the scan; the selected ones are scanned.</summary>
        public ObservableCollection<CustomScanLocationViewModel> CustomScanLocations
        {
            get { return _customScanLocations; }
            set { SetProperty(ref _customScanLocations, value); }
        }

        /// <summary>The hard limit of one category in the test scan (ten minutes).</summary>
        private const int ScanCategoryTimeout = 10 * 60 * 1000;

        /// <summary>Registry setting names of the user's own scan locations start with this.</summary>
        private const string CustomLocationPrefix = "SSK|";

        private readonly ConcurrentDictionary<string, CategoryScanState> _categoryStates = new ConcurrentDictionary<string, CategoryScanState>();

        /// <summary>The token of the scan now running (none when no scan was started).</summary>
        private CancellationToken scanCancellationToken => _ctsScan?.Token ?? CancellationToken.None;

        /// <summary>
        /// A category not yet seen in this scan is Enabled when its options are selected, else
        /// Disabled; afterwards it keeps the state the scan gave it.
        /// </summary>
        private CategoryScanState CategoryState(string key)
        {
            CategoryScanState state;
            if (_categoryStates.TryGetValue(key, out state))
                return state;
            switch (key)
            {
                case "registry": return registrySelected ? CategoryScanState.Enabled : CategoryScanState.Disabled;
                case "cleaner":
                case "junk": return junkSelected || trackersSelected ? CategoryScanState.Enabled : CategoryScanState.Disabled;
                case "appjunk": return IsAnyAppsScanSettingsEnabled() ? CategoryScanState.Enabled : CategoryScanState.Disabled;
                default: return CategoryScanState.Enabled;
            }
        }

        private void SetCategoryState(string key, bool running, CategoryScanState state)
        {
            _categoryStates[key] = state;
            if (running) EngineRunning[key] = true;
            else { bool ignore; EngineRunning.TryRemove(key, out ignore); }
        }

        /// <summary>Clears what the last scan found and the category states, so a new scan starts afresh.</summary>
        private void CleanErrorModels()
        {
            _categoryStates.Clear();
            lock (_fixes) _fixes.Clear();
        }

        /// <summary>The option objects of one group of the scan options, by the group's display name.</summary>
        private IEnumerable<object> OptionGroup(string group)
        {
            var s = ScanSettings;
            if (s == null) return Enumerable.Empty<object>();
            switch (group)
            {
                case "Registry Issues": return new object[] { s.RegistryErrors };
                case "Chrome": return new object[] { s.Chrome };
                case "Opera": return new object[] { s.Opera };
                case "Firefox": return new object[] { s.Firefox };
                case "Internet Explorer": return new object[] { s.InternetExplorer };
                case "Edge": return new object[] { s.Edge };
                case "Windows": return new object[] { s.WindowsFiles, s.WindowsExplorer };
                case "Junk Files":
                case "Tracking Cookies":
                    return new object[] { s.WindowsFiles, s.WindowsExplorer, s.InternetExplorer, s.Chrome, s.Edge, s.Firefox, s.Opera };
                default: return Enumerable.Empty<object>();
            }
        }

        /// <summary>The on/off switches of a group; "Tracking Cookies" takes the cookie switches, "Junk Files" the rest.</summary>
        private List<bool> OptionSwitches(string group)
        {
            return OptionGroup(group).Where(o => o != null)
                .SelectMany(o => o.GetType().GetProperties().Where(p => p.PropertyType == typeof(bool) && p.CanRead)
                    .Where(p => group == "Tracking Cookies" ? p.Name.Contains("TrackingCookies")
                        : group == "Junk Files" ? !p.Name.Contains("TrackingCookies") : true)
                    .Select(p => (bool)p.GetValue(o)))
                .ToList();
        }

        /// <summary>
        /// Run when an option of a group is ticked or cleared: the group's header shows how many of
        /// its options are on, and the categories the scan runs follow the options.
        /// </summary>
        private void ExecuteOptionCheckedCommand(string group)
        {
            var switches = OptionSwitches(group);
            var header = $"{group} ({switches.Count(b => b)}/{switches.Count})";
            switch (group)
            {
                case "Registry Issues": _registryHeaderText = header; break;
                case "Chrome": _chromeHeaderText = header; break;
                case "Opera": _operaHeaderText = header; break;
                case "Firefox": _firefoxHeaderText = header; break;
                case "Internet Explorer": _internetExplorerHeaderText = header; break;
                case "Edge": _edgeHeaderText = header; break;
                case "Windows": _windowHeaderText = header; break;
                case "Tracking Cookies": _trackingCookiesText = header; break;
            }
            registrySelected = OptionSwitches("Registry Issues").Any(b => b);
            junkSelected = OptionSwitches("Junk Files").Any(b => b);
            trackersSelected = OptionSwitches("Tracking Cookies").Any(b => b);
            RaisePropertyChanged(string.Empty);
        }

        /// <summary>Run when an application option changes: its header counts the ticked applications.</summary>
        private void ExecuteAppsOptionCheckedCommand()
        {
            var apps = AppScanSettings ?? new List<FennoLin.ViewModels.AppScanner.AppScanSettingViewModel>();
            _applicationsHeaderText = $"Applications ({apps.Count(a => a.IsSelected)}/{apps.Count})";
            RaisePropertyChanged(string.Empty);
        }

        /// <summary>Run when a spyware option changes: the header counts the ticked options.</summary>
        private void ExecuteSpywareOptionCheckedCommand(SpywareOptionInfoViewModel option)
        {
            var all = SpywareScanSettings ?? new List<SpywareOptionInfoViewModel>();
            spySelected = all.Any(o => o.IsSelected);
            _spywareHeaderText = $"Spyware ({all.Count(o => o.IsSelected)}/{all.Count})";
            RaisePropertyChanged(string.Empty);
        }

        /// <summary>
        /// A finding's Ignore: the finding goes on the ignore list (IgnoreActions.IgnoreResult) and,
        /// once it is there, leaves the result groups, so the pages built from them no longer list it.
        /// </summary>
        public Prism.Commands.DelegateCommand<IErrorItem> IgnoreResultItemCommand
        {
            get
            {
                return _ignoreResultItemCommand ?? (_ignoreResultItemCommand = new Prism.Commands.DelegateCommand<IErrorItem>(item =>
                {
                    if (!FennoLin.Utils.IgnoreActions.IgnoreResult(item)) return;
                    var groups = (JunkFileErrors ?? new ObservableCollection<ErrorGroupPlus>()).SelectMany(p => p.Items ?? new ObservableCollection<ErrorGroup>())
                        .Concat(new[] { TrackingCookiesErrors, RegistryErrors, SoftwareUpdaterErrors, SpywareErrors }.Where(g => g != null).SelectMany(g => g));
                    foreach (var g in groups.Where(g => g?.Items != null))
                        g.Items.Remove(item);
                    RaisePropertyChanged(string.Empty);
                }, item => item != null));
            }
        }

        /// <summary>Reads the user's own scan locations back from the settings (one "SSK|path" value each).</summary>
        private void ReloadCustomScanLocations()
        {
            CustomScanLocations.Clear();
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryUtils.SettingsKey))
                {
                    if (key == null) return;
                    foreach (var name in key.GetValueNames().Where(n => n.StartsWith(CustomLocationPrefix)))
                    {
                        var path = name.Substring(CustomLocationPrefix.Length);
                        if (File.Exists(path) || Directory.Exists(path))
                            CustomScanLocations.Add(new CustomScanLocationViewModel(name, File.Exists(path), CustomLocationPrefix));
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("Custom scan locations could not be read", e);
            }
        }

        /// <summary>Reads the ignored files and folders that still exist back from the settings.</summary>
        private void ReloadIgnoredFiles()
        {
            _ignoredFiles.Clear();
            foreach (var path in RegistryUtils.GetIgnoredFilesSettings(true))
                _ignoredFiles.Add(new CustomScanLocationViewModel(path, File.Exists(path), "IGN|"));
        }

        /// <summary>The completion screen's title and the line saying how much was fixed.</summary>
        private void PrepareCompleteScreen()
        {
            _completeTitle = FixedItems == 0 ? Loc.T("Scan.Complete.NothingRemoved") : Loc.T("Scan.Complete.Done");
            _completeRecoveredText = Loc.P("Scan.Complete.Fixed", FixedItems, FixedItems);
            IsFirstScanOffer = !IsActivated && !RegistryUtils.GetRegistrySettingValue(FIRST_SCAN_OFFER_SHOWN, false);
            RaisePropertyChanged(string.Empty);
        }

        /// <summary>True on the completion screen of a free copy that has not yet been shown the first-scan offer.</summary>
        public bool IsFirstScanOffer
        {
            get { return _isFirstScanOffer; }
            set { SetProperty(ref _isFirstScanOffer, value); }
        }

        /// <summary>A finished scan that brought back its result list (empty when the PC is clean).</summary>
        public bool HasResults => IsScanningCompleted && Errors != null;

        /// <summary>Closes the completion screen: an offer shown there counts as shown for good, and the scan starts over.</summary>
        public System.Windows.Input.ICommand CloseCompleteScreenCommand
        {
            get { return _closeCompleteScreenCommand ?? (_closeCompleteScreenCommand = new DelegateCommand(ExecuteCloseCompleteScreen)); }
        }

        private void ExecuteCloseCompleteScreen()
        {
            if (IsFirstScanOffer) RegistryUtils.SetRegistrySettingValue(FIRST_SCAN_OFFER_SHOWN, true);
            IsFirstScanOffer = false;
            ResetScanning();
        }

        /// <summary>Opens the note on the results page of the site, with this scan's stats.</summary>
        public System.Windows.Input.ICommand ReadCarlsNoteCommand
        {
            get { return _readCarlsNoteCommand ?? (_readCarlsNoteCommand = new DelegateCommand(() => OpenStatsUrl(Constants.BuyNowUrlFree_New))); }
        }

        private CleanResultsViewModel _cleanResultsViewModel;

        /// <summary>The clean results tab, counted from this scan's errors.</summary>
        public CleanResultsViewModel CleanResultsViewModel => _cleanResultsViewModel ?? (_cleanResultsViewModel = new CleanResultsViewModel(() => _errors));

        /// <summary>The rows of the clean results tab.</summary>
        public IEnumerable<CleanResultRow> CleanResults => CleanResultsViewModel.Rows;

        /// <summary>Logs a status line set off the UI thread and has the bound line redrawn there.</summary>
        private void DisplayStatusMessage(string message)
        {
            _logger?.Info("[clean] " + message);
            RunOnUi(() => RaisePropertyChanged(nameof(StatusMessage)));
        }

        /// <summary>Registers the code typed on the results screen; the copy counts as licensed only when the server says so.</summary>
        private void ExecuteScanResultRegisterProduct()
        {
            var reg = new SubscriptionUtils();
            var message = reg.doRegistration(ActivationCode);
            _reminderService.UpdateRemindersByProductRegistrationStatus();
            System.Windows.MessageBox.Show(message, "Registration", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
            IsActivated = reg.getRegistrationStatus(ActivationCode) == RegistrationResponseTypes.RegisteredPaid;
        }

        private bool CanExecuteScanResultRegisterProduct()
        {
            return !string.IsNullOrEmpty(ActivationCode);
        }

        /// <summary>Shows what a found object is: its category and each of its items.</summary>
        private void ShowScanResultObjectInformation(ErrorModel error)
        {
            if (error == null) return;
            var lines = (error.Items ?? new List<IErrorItem>()).Select(i => i.Issue + (string.IsNullOrEmpty(i.Description) ? "" : ": " + i.Description));
            System.Windows.MessageBox.Show(string.Join(Environment.NewLine, lines), error.Category, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        /// <summary>The defragmenter's analysis adds each hive's fragments to the count the results show.</summary>
        private void RegistryDefragProgressUpdated(object sender, Services.Interfaces.Tuneup.RegistryDefragProgressEventArgs e)
        {
            if (e.ProgressType == Services.Tuneup.ProgressType.FileAnalyzed)
                RunOnUi(() => RegistryFragments += e.FileFragments);
        }

        /// <summary>The junk category (with its tracking cookies) of the running scan, for the plan that runs it beside another.</summary>
        private Task<bool> RunJunk()
        {
            return RunCategory("junk", scanCancellationToken, c => ScanFilesAsync(c.Token));
        }

        /// <summary>The applications' junk category of the running scan, for the plan that runs it beside another.</summary>
        private Task<bool> RunAppJunk()
        {
            return RunCategory("appjunk", scanCancellationToken, c => ScanApplicationsAsync(c.Token));
        }

        /// <summary>The last finished software check, shown at once while the next check still runs.</summary>
        private static class SoftwareCheckCache
        {
            private static readonly object Gate = new object();
            private static SoftwareUpdateScanResult _last;

            public static SoftwareUpdateScanResult Load()
            {
                lock (Gate) return _last;
            }

            public static void Save(SoftwareUpdateScanResult result)
            {
                lock (Gate) _last = result;
            }
        }
    

        private bool _wipeOut;
        private string _valueDisplay;
        private string _cleanersCount;
        private ScanTypes _scanType;
        private List<string> _scanInfoCategories = new List<string>();
        private List<string> _scanInfoUnfinished = new List<string>();
        private ErrorCollector _errorCollector;

        /// <summary>True when someone is there to be alerted before the fix actions run; the earlier items then keep their state.</summary>
        private bool _cachedAlertBeforeActions => !UnattendedClean;

        /// <summary>Set when what was found is to be removed without review; a test scan always starts with it off.</summary>
        public bool WipeOut
        {
            get { return _wipeOut; }
            set { SetProperty(ref _wipeOut, value); }
        }

        /// <summary>While set, ValueDisplay changes without notice; the summary is announced once it is complete.</summary>
        public bool BypassValueDisplay { get; set; }

        /// <summary>The sentence the test scan's summary opens with.</summary>
        public string ValueDisplay
        {
            get { return _valueDisplay; }
            set
            {
                if (BypassValueDisplay) _valueDisplay = value;
                else SetProperty(ref _valueDisplay, value);
            }
        }

        /// <summary>How many of the categories the results show are cleaner (file) categories, as text.</summary>
        public string CleanersCount
        {
            get { return _cleanersCount; }
            set { SetProperty(ref _cleanersCount, value); }
        }

        public ScanTypes ScanType
        {
            get { return _scanType; }
            set { SetProperty(ref _scanType, value); }
        }

        /// <summary>The test scan's summary: its sentence, the risk note, the categories shown and those that did not finish.</summary>
        public string TestScanSummary
        {
            get
            {
                var lines = new List<string> { ValueDisplay, RiskNote };
                if (_scanInfoCategories.Count > 0) lines.Add("Categories: " + string.Join(", ", _scanInfoCategories));
                if (_scanInfoUnfinished.Count > 0) lines.Add("Not finished: " + string.Join(", ", _scanInfoUnfinished));
                return string.Join(Environment.NewLine, lines.Where(l => !string.IsNullOrEmpty(l)));
            }
        }

        /// <summary>True when a category of the test scan ran out of time, so only part of the data was tested.</summary>
        private bool AnyCategoryFailed => _categoryStates.Values.Any(s => s == CategoryScanState.Failed);

        /// <summary>The scan categories that are still running or ran out of time.</summary>
        private IEnumerable<string> UnfinishedCategories()
        {
            return _categoryStates.Where(s => s.Value == CategoryScanState.Scanning || s.Value == CategoryScanState.Failed)
                .Select(s => s.Key).OrderBy(k => k).ToList();
        }

        /// <summary>Commits the fixes of the running scan into the error list the results show.</summary>
        private ErrorCollector _collector => _errorCollector ?? (_errorCollector = new ErrorCollector(
            () => { lock (_fixes) return _fixes.ToList(); }, UnfinishedCategories));

        /// <summary>How many findings the running scan has collected.</summary>
        private int TotalScannedCount()
        {
            lock (_fixes) return _fixes.Count;
        }

        /// <summary>Junk files and tracking cookies are the cleaner's categories.</summary>
        private static bool IsCleanerCategory(ErrorModel model)
        {
            return model.FixType == FixTypes.File;
        }

        /// <summary>
        /// Takes the categories the results show when they are given, and each time the categories
        /// that have not finished, for the test scan's summary.
        /// </summary>
        private void CheckScanInfo(IEnumerable<ErrorModel> visible = null)
        {
            if (visible != null)
                _scanInfoCategories = visible.Select(m => m.Category).Distinct().ToList();
            _scanInfoUnfinished = UnfinishedCategories().ToList();
        }

        /// <summary>The spyware review list takes the spyware found so far, grouped by category.</summary>
        private void ShowSpywareFound()
        {
            List<Services.Interfaces.IFix> found;
            lock (_fixes) found = _fixes.Where(f => f.FixType == FixTypes.Spyware).ToList();
            var groups = new ObservableCollection<ErrorGroup>(ErrorModel.Create(found).SelectMany(e => e.Items)
                .GroupBy(i => i.Category)
                .Select(g => new ErrorGroup { Category = g.Key, Items = new ObservableCollection<IErrorItem>(g), ShouldFix = true }));
            // Spyware marked StartsUnticked starts with its item unticked, as after a full scan.
            groups.SelectMany(g => g.Items).OfType<FileSpywareErrorItem>()
                .Where(fs => fs.FileSpyware != null && fs.FileSpyware.StartsUnticked)
                .ToList().ForEach(fs => fs.ShouldFix = false);
            RunOnUi(() => SpywareErrors = groups);
        }

        /// <summary>True while the results list outdated software.</summary>
        public bool SoftwareOutdated => AvailableUpdates > 0;

        /// <summary>Applies a software check result; with none, the applied one is announced again so bindings refresh.</summary>
        private void PublishRepairObject(SoftwareUpdateScanResult result)
        {
            if (result != null)
            {
                ApplySoftwareResult(result);
                return;
            }
            RaisePropertyChanged(nameof(SoftwareUpdateScan));
            RaisePropertyChanged(nameof(SoftwareUpdaterErrors));
        }

        /// <summary>Announces the software counts the results show; with totals also the error total and the tiles.</summary>
        private void PublishRepairDetails(bool withTotals)
        {
            RaisePropertyChanged(nameof(AvailableUpdates));
            RaisePropertyChanged(nameof(SoftwareStillChecking));
            if (!withTotals) return;
            RaisePropertyChanged(nameof(TotalErrorsFound));
            ScanResults?.NotifyPropertyChanged();
        }

        /// <summary>
        /// Drops the software rows whose update the applied check no longer lists, and the rows the
        /// filter (when given) rejects; the rows that stay keep their ticks.
        /// </summary>
        private void RefilterRepairList(Func<IErrorItem, bool> keep)
        {
            var scan = SoftwareUpdateScan;
            var pending = new HashSet<string>((scan != null && scan.State == SoftwareScanState.Updated ? scan.Updates : new List<SoftwareUpdate>())
                .Select(u => u.Id));
            SoftwareUpdaterErrors = new ObservableCollection<ErrorGroup>((SoftwareUpdaterErrors ?? new ObservableCollection<ErrorGroup>())
                .Select(g => new ErrorGroup
                {
                    Category = g.Category,
                    ShouldFix = g.ShouldFix,
                    Items = new ObservableCollection<IErrorItem>((g.Items ?? new ObservableCollection<IErrorItem>())
                        .Where(i => (!(i is UpdateItem) || ((UpdateItem)i).Update != null && pending.Contains(((UpdateItem)i).Update.Id))
                            && (keep == null || keep(i))))
                }));
        }

        /// <summary>
        /// Shows the stored software check when it is not the one the results show, as when the
        /// check finished after the scan had moved on.
        /// </summary>
        private void CheckAndUpdateSoftwareProblems()
        {
            var stored = SoftwareCheckCache.Load();
            if (stored == null || ReferenceEquals(stored, SoftwareUpdateScan)) return;
            RunOnUi(() =>
            {
                var wasOutdated = SoftwareOutdated;
                ApplySoftwareResult(stored);
                PublishRepairDetails(true);
                if (wasOutdated) RefilterRepairList(null);
            });
        }

        /// <summary>Runs work on the UI thread (here, when there is none or this is it) and completes when it has run.</summary>
        private static class Execute
        {
            public static Task OnUIThreadAsync(Action work)
            {
                var d = Application.Current?.Dispatcher;
                if (d == null || d.CheckAccess())
                {
                    work();
                    return Task.CompletedTask;
                }
                return d.InvokeAsync(work).Task;
            }
        }

        /// <summary>
        /// Once a week, on the thread pool: the tracking cookies the cleans removed (name and browser,
        /// counted) go to the cookie resource of the product server. Nothing is sent without any; a
        /// failure is logged and tried again at the next start.
        /// </summary>
        private Task SendCookiesToServerAsync()
        {
            const string lastSent = "LastCookieReport";
            return Task.Run(() =>
            {
                try
                {
                    if (!WeeklyReport.Due(lastSent)) return;
                    var cookies = (_cleanHistroyRepository?.GetCleanHistory() ?? new List<Services.Reporsitories.ScanCleanHistoryItem>())
                        .Where(i => i.Type == Services.Reporsitories.ScanCleanHistoryItemType.TrackingCookies)
                        .GroupBy(i => new { i.Name, i.RootCategory })
                        .Select(g => new { g.Key.Name, Browser = g.Key.RootCategory, Count = g.Count() }).ToList();
                    if (cookies.Count == 0) return;
                    WeeklyReport.Post(Constants.FENNOLIN_API + Constants.FENNOLIN_API_RESOURCE_COOKIE, new { Cookies = cookies }, lastSent);
                }
                catch (Exception e)
                {
                    _logger?.Error("[Cookie report] not sent: " + e.Message);
                }
            });
        }
    }
}
