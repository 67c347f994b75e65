/*
 * Drives the state of the scan-and-clean screen: bindable counters, progress values and flags feed
 * the view, while commands start cleaning, cancel it and switch tabs. A clean starts either from a
 * finished scan or from SetScanResults, which turns a list of leftover files into junk-file groups
 * and at once executes StartCleaningCommand. ExecuteStartCleaning runs on the UI dispatcher,
 * counts the items marked to fix, awaits StartFixTask with a token from _ctsScan, then restores
 * the file delete setting and shows the completion state. For auto scans it then either builds a
 * tray notification after optional program and driver updates, or shuts the application down. The
 * shred-type override and _ctsScan are shared state that SetScanResults, the commands and the
 * clean sequence set, read and reset in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Threading.Tasks;
using Prism.Commands;
using Prism.Mvvm;
using Services;
using Services.Definitions;
using Services.Interfaces;
using Services.WindowsRepair;
using Services.Localization;
using Services.Models;
using Services.Utils;
using SharpRaven.Data;
using SharpRaven.Utilities;
using FennoLin.Events;
using FennoLin.Interfaces.ViewModels;
using FennoLin.Models;
using FennoLin.Utils;
using FennoLin.Views;
using CommandLine;
using Services.SoftwareUpdater;

namespace FennoLin.ViewModels {
    internal partial class ScanRepairViewModel : BindableBase, IScanRepairViewModel {
        #region Prerun
        /// <summary>
        /// Loads a prepared list of leftover files as the only findings and starts cleaning at
        /// once; the given shred type is kept as a one-shot override that ExecuteStartCleaning
        /// applies to this clean and then clears.
        /// </summary>
        public void SetScanResults(List<FileErrorItem> fileFixes, bool moveToBin, ShredType shredType, bool isUninstaller) {
            IsUninstallerClean = isUninstaller;
            overrideShredType = true;
            shredTypeOverride = shredType;

            // _fixes is cleared first so findings from an earlier scan are not cleaned together
            // with these files.
            _fixes.Clear();
            _fixes.AddRange(fileFixes.Select(err => new FileFix(ErrorTypes.LeftoverFile, err.FileName, err.FolderName, "Leftover File", "", 1, err.TotalSize, false)).ToList());
            // allErrors refers to the same list as _fixes, not a copy.
            var allErrors = _fixes;
            Errors = ErrorModel.Create(allErrors);
            uint errorsCount = 0;
            // A FileFix adds its nFilesNumber and any other fix adds one; every entry here is a
            // FileFix, so the total is the sum of nFilesNumber over the list.
            allErrors.ForEach(
              f => {
                  if (f is FileFix) {
                      errorsCount += (uint)(f as FileFix).nFilesNumber;
                  } else {
                      errorsCount++;
                  }
              });
            TotalErrorsFound = (int)errorsCount;

            // Builds a two-level tree: file fixes whose category does not contain "tracking" in
            // any letter case are grouped by RootCategory, then each group by Category, with every
            // level marked ShouldFix so all of it is cleaned. For example, items under root
            // "Applications" with categories A and B become one ErrorGroupPlus holding two
            // ErrorGroups.
            JunkFileErrors = new System.Collections.ObjectModel.ObservableCollection<ErrorGroupPlus>(Errors.Where(e => e.FixType == FixTypes.File && !e.Category.ToLower().Contains("tracking")).SelectMany(e => e.Items).ToList().GroupBy(e => e.RootCategory).Select(g => new ErrorGroupPlus { Category = g.Key, Items = new System.Collections.ObjectModel.ObservableCollection<ErrorGroup>(g.ToList().GroupBy(g1 => g1.Category).Select(g2 => new ErrorGroup { Category = g2.Key, Items = new System.Collections.ObjectModel.ObservableCollection<IErrorItem>(g2.ToList()), ShouldFix = true }).ToList()), ShouldFix = true }).ToList());
            // The other result lists are replaced with empty collections so the view shows only
            // the leftover files.
            TrackingCookiesErrors = new System.Collections.ObjectModel.ObservableCollection<ErrorGroup>();
            RegistryErrors = new System.Collections.ObjectModel.ObservableCollection<ErrorGroup>();
            SpywareErrors = new System.Collections.ObjectModel.ObservableCollection<ErrorGroup>();
            SoftwareUpdaterErrors = new System.Collections.ObjectModel.ObservableCollection<ErrorGroup>();
            RegistryFragmentsErrors = new System.Collections.ObjectModel.ObservableCollection<ErrorGroup>();

            TotalObjectsScanned = (uint)_fixes.Count;
            FileCount = (uint)_fixes.Count;
            // Sizes are summed into ScanResults.ApplicationFileSize starting from zero; the
            // cast never yields null because every entry was built as a FileFix above.
            ScanResults.ApplicationFileSize = 0;
            _fixes.ForEach(
              f => {
                  ScanResults.ApplicationFileSize += (f as FileFix).nFileSize;
              }
            );
            ScanResults.JunkFilesSize = ScanResults.ApplicationFileSize;

            // The same flag value SetMainUITab uses once scanning is completed.
            UpdateFlags(3);
            ScanResults.NotifyPropertyChanged();

            // Execute calls ExecuteStartCleaning directly, and that method throws
            // InvalidOperationException if CanExecuteStartCleaning returns false at that point.
            StartCleaningCommand.Execute(null);
        }
        #endregion
        #region Main Tabs clock
        public static event System.Action<int> RestartToFinish;

        public ICommand SelectMainUIErrorTab {
            get { return _setMainUITabCmd ?? (_setMainUITabCmd = new DelegateCommand(SetMainUITab, CanSwitchTabScanning)); }
        }
        /// <summary>
        /// Picks the flag value from the scan state: 3 when scanning is completed, 2 while the
        /// steps tab is disabled, otherwise 1.
        /// </summary>
        private void SetMainUITab() {

            if (IsScanningCompleted) {
                UpdateFlags(3);
            } else {
                if (!IsStepsTabEnabled) {
                    UpdateFlags(2);
                } else {
                    UpdateFlags(1);
                }
            }
        }

        /// <summary>
        /// Always true, so the main tab can be selected in any state.
        /// </summary>
        private bool CanSwitchTabScanning() {

            return true;
        }

        public ICommand SelectContactUITab {
            get { return _setContactUITabCmd ?? (_setContactUITabCmd = new DelegateCommand(SetContactUITab, CanSwitchTabContact)); }
        }
        /// <summary>
        /// Before scanning is completed this command does nothing.
        /// </summary>
        private void SetContactUITab() {

            if (IsScanningCompleted) {
                UpdateFlags(6);
            }
        }

        private bool CanSwitchTabContact() {

            return true;
        }

        public ulong TotalJunkCleaned {
            get {
                return totalJunkCleaned;
            }
            set {
                SetProperty(ref totalJunkCleaned, value);
            }
        }

        public int TotalRegIssuesCleaned {
            get {
                return totalRegIssuesCleaned;
            }
            set {
                SetProperty(ref totalRegIssuesCleaned, value);
            }
        }
        #endregion
        #region ScanForm Properties

        /// <summary>
        /// ExecuteStartCleaning reads the backing field directly to choose the auto-scan paths
        /// after cleaning.
        /// </summary>
        public bool IsAutoScan {
            get { return isAutoScan; }
            set { SetProperty(ref isAutoScan, value); }
        }

        public bool IsAutoClean {
            get { return isAutoClean; }
            set { SetProperty(ref isAutoClean, value); }
        }


        public bool IsAutoScanPopup {
            get { return isAutoScanPopup; }
            set { SetProperty(ref isAutoScanPopup, value); }
        }
        #endregion
        #region ScanInProgress Form Properties

        public bool IsScanTabEnabled {
            get { return _isScanTabEnabled; }
            private set { SetProperty(ref _isScanTabEnabled, value); }
        }

        /// <summary>
        /// Both the cancel and start-cleaning commands observe this property, so changing it
        /// re-queries whether they can execute.
        /// </summary>
        public bool IsScanningCompleted {
            get { return _isScanningCompleted; }
            set { SetProperty(ref _isScanningCompleted, value); }
        }

        public bool IsScanningInProgress {
            get { return _isScanningInProgress; }
            private set { SetProperty(ref _isScanningInProgress, value); }
        }

        // Used in the Cleaning Completed form to signal that the cleaning has finished.
        public bool IsFixingCompleted {
            get { return _isFixingCompleted; }
            private set { SetProperty(ref _isFixingCompleted, value); }
        }

        public double TotalFileSize {
            get { return _totalFileSize; }
            private set { SetProperty(ref _totalFileSize, value); }
        }
        public uint ErrorCount {
            get { return _errorCount; }
            private set { SetProperty(ref _errorCount, value); }
        }

        public uint FileCount {
            get { return _fileCount; }
            private set { SetProperty(ref _fileCount, value); }
        }

        public float ScanProgress {
            get { return _scanProgress; }
            private set { SetProperty(ref _scanProgress, value); }
        }

        /// <summary>
        /// These scan-progress setters store the value and notify only the two totals, so bindings
        /// to the sum and the percentage refresh on every step.
        /// </summary>
        public float FileScanProgress {
            get {
                return _fileScanProgress;
            }
            set {
                _fileScanProgress = value;
                OnPropertyChanged(() => TotalScanProgress);
                OnPropertyChanged(() => TotalScanProgressPercent);
            }
        }

        public float RegistryScanProgress {
            get {
                return _registryScanProgress;
            }
            set {
                _registryScanProgress = value;
                OnPropertyChanged(() => TotalScanProgress);
                OnPropertyChanged(() => TotalScanProgressPercent);
            }
        }

        public float SpywareScanProgress {
            get {
                return _spywareScanProgress;
            }
            set {
                _spywareScanProgress = value;
                OnPropertyChanged(() => TotalScanProgress);
                OnPropertyChanged(() => TotalScanProgressPercent);
            }
        }

        public float AppsScanProgress {
            get {
                return _appsScanProgress;
            }
            set {
                _appsScanProgress = value;
                OnPropertyChanged(() => TotalScanProgress);
                OnPropertyChanged(() => TotalScanProgressPercent);
            }
        }

        /// <summary>
        /// Unlike the setters above, this one also raises its own change notification through
        /// SetProperty.
        /// </summary>
        public float DefragScanProgress {
            get {
                return _defragScanProgress;
            }
            set {
                SetProperty(ref _defragScanProgress, value);
                OnPropertyChanged(() => TotalScanProgress);
                OnPropertyChanged(() => TotalScanProgressPercent);
            }
        }

        /// <summary>
        /// Raises its own change notification and those of the two totals, since the value
        /// counts toward TotalScanProgress.
        /// </summary>
        public float AppUpdatesProgress {
            get {
                return _appUpdatesProgress;
            }
            set {
                SetProperty(ref _appUpdatesProgress, value);
                OnPropertyChanged(() => TotalScanProgress);
                OnPropertyChanged(() => TotalScanProgressPercent);
            }
        }

        /// <summary>
        /// Sums the per-area progress values in the same units as ProgressMaxValue.
        /// </summary>
        public float TotalScanProgress {
            get {
                return FileScanProgress + RegistryScanProgress + SpywareScanProgress + AppsScanProgress + AppUpdatesProgress + DefragScanProgress;
            }
        }

        /// <summary>
        /// Example: with ProgressMaxValue 600 and a sum of 150 this gives 25; a sum of 600 or more
        /// is clamped to 100, and a maximum of zero or less gives 0 rather than dividing by zero.
        /// </summary>
        public float TotalScanProgressPercent {
            get {
                if (ProgressMaxValue > 0) {
                    if (TotalScanProgress >= ProgressMaxValue) {
                        return 100f;
                    }
                    return TotalScanProgress / ProgressMaxValue * 100f;
                } else {
                    return 0f;
                }
            }
        }

        /// <summary>
        /// A plain auto-property that raises no notification, so a new maximum shows in the
        /// percentage only on the next progress update.
        /// </summary>
        public float ProgressMaxValue {
            get;
            set;
        }

        public uint ScannedKeys {
            get { return _scannedKeys; }
            private set { SetProperty(ref _scannedKeys, value); }
        }

        public int ScannedFiles {
            get { return _scannedFiles; }
            private set { SetProperty(ref _scannedFiles, value); }
        }

        public string CurrentlyScannedCategory {
            get { return _currentlyScannedCategory; }
            private set { SetProperty(ref _currentlyScannedCategory, value); }
        }

        public string CurrentlyScannedItem {
            get { return _currentlyScannedItem; }
            private set { SetProperty(ref _currentlyScannedItem, value); }
        }

        public string CurrentlyFixedCategory {
            get { return _currentlyFixedCategory; }
            private set { SetProperty(ref _currentlyFixedCategory, value); }
        }

        public string FixStatus {
            get { return _fixStatus; }
            private set { SetProperty(ref _fixStatus, value); }
        }

        public double FixProgress {
            get { return _fixProgress; }
            private set { SetProperty(ref _fixProgress, value); }
        }

        public double DefragFixExtra {
            get { return _defragFixExtra; }
            private set { SetProperty(ref _defragFixExtra, value); }
        }

        public double UpdateFixExtra {
            get { return _updateFixExtra; }
            private set { SetProperty(ref _updateFixExtra, value); }
        }

        public double UpdateFixStep {
            get { return _updateFixStep; }
            private set { SetProperty(ref _updateFixStep, value); }
        }

        public string FixStep {
            get { return _fixStep; }
            set { SetProperty(ref _fixStep, value); }
        }

        public string FixTitle {
            get { return _fixTitle; }
            set { SetProperty(ref _fixTitle, value); }
        }

        public string CurrentlyUpdatingApp {
            get {
                return _currentlyUpdatingApp;
            }
            set {
                SetProperty(ref _currentlyUpdatingApp, value);
            }
        }

        public uint FixedItems {
            get { return _fixedItems; }
            private set { SetProperty(ref _fixedItems, value); }
        }

        public uint LiveRegistryErrors {
            get { return _liveRegistryErrors; }
            private set { SetProperty(ref _liveRegistryErrors, value); }
        }

        public uint LiveSpywareErrors {
            get { return _liveSpywareErrors; }
            private set { SetProperty(ref _liveSpywareErrors, value); }
        }

        /// <summary>
        /// Sum of the registry and file tracking-cookie counts; the setters of both parts raise its
        /// change notification.
        /// </summary>
        public uint LiveTrackingCookiesErrors {
            get { return (uint)(_registryTrackingCookies + _filesTrackingCookies); }
        }
        public uint FilesTrackingCookies {
            get { return _filesTrackingCookies; }
            set { SetProperty(ref _filesTrackingCookies, value); OnPropertyChanged(() => LiveTrackingCookiesErrors); }
        }

        public uint RegistryTrackingCookies {
            get { return _registryTrackingCookies; }
            set { SetProperty(ref _registryTrackingCookies, value); OnPropertyChanged(() => LiveTrackingCookiesErrors); }
        }

        public uint TotalObjectsScanned {
            get { return _totalObjectsScanned; }
            private set { SetProperty(ref _totalObjectsScanned, value); }
        }

        public uint LiveWindowsFilesErrors {
            get { return _liveWindowsFilesErrors; }
            private set { SetProperty(ref _liveWindowsFilesErrors, value); }
        }

        public uint LiveWindowsExplorerErrors {
            get { return _liveWindowsExplorerErrors; }
            private set { SetProperty(ref _liveWindowsExplorerErrors, value); }
        }

        public uint LiveInternetExplorerErrors {
            get { return _liveInternetExplorerErrors; }
            private set { SetProperty(ref _liveInternetExplorerErrors, value); }
        }

        public uint LiveChromeErrors {
            get { return _liveChromeErrors; }
            private set { SetProperty(ref _liveChromeErrors, value); }
        }

        public uint LiveFirefoxErrors {
            get { return _liveFirefoxErrors; }
            private set { SetProperty(ref _liveFirefoxErrors, value); }
        }

        public uint LiveOperaErrors {
            get { return _liveOperaErrors; }
            private set { SetProperty(ref _liveOperaErrors, value); }
        }

        public uint LiveEdgeErrors {
            get { return _liveEdgeErrors; }
            private set { SetProperty(ref _liveEdgeErrors, value); }
        }

        /// <summary>
        /// Read lazily: the first get queries PCUtils and caches the string, and assigning null
        /// makes the next get query again.
        /// </summary>
        public string HDDSize {
            get { return _hddSize ?? (_hddSize = PCUtils.GetTotalHDDSize()); }
            set { SetProperty(ref _hddSize, value); }
        }

        public string ProcessorSize {
            get { return _processorSize ?? (_processorSize = PCUtils.GetProcessorSpeed()); }
            set { SetProperty(ref _processorSize, value); }
        }

        public string RamSize {
            get { return ramSize ?? (ramSize = PCUtils.GetRam(false)); }
            set { SetProperty(ref ramSize, value); }
        }

        public string CleanProgressText {
            get {
                return _cleanProgressText;
            }
            set {
                SetProperty(ref _cleanProgressText, value);
            }
        }

        public int AvailableUpdates {
            get {
                return _availableUpdates;
            }
            set {
                SetProperty(ref _availableUpdates, value);
            }
        }

        public int RegistryFragments {
            get {
                return _registryFragments;
            }
            set {
                SetProperty(ref _registryFragments, value);
            }
        }

        public bool IsRegistryIssuesScanRunning {
            get {
                return _isRegistryIssuesScanRunning;
            }
            set {
                SetProperty(ref _isRegistryIssuesScanRunning, value);
            }
        }

        public bool IsRegistryFragmentsScanRunning {
            get {
                return _isRegistryFragmentsScanRunning;
            }
            set {
                SetProperty(ref _isRegistryFragmentsScanRunning, value);
            }
        }

        public bool IsJunkFilesScanRunning {
            get {
                return _isJunkFilesScanScanRunning;
            }
            set {
                SetProperty(ref _isJunkFilesScanScanRunning, value);
            }
        }

        public bool IsSpywareScanRunning {
            get {
                return _isSpywareScanRunning;
            }
            set {
                SetProperty(ref _isSpywareScanRunning, value);
            }
        }

        public bool IsSoftwareUpdaterScanRunning {
            get {
                return _isSoftwareUpdaterScanRunning;
            }
            set {
                SetProperty(ref _isSoftwareUpdaterScanRunning, value);
            }
        }

        public bool IsTrackingCookiesScanRunning {
            get {
                return _isTrackingCookiesScanRunning;
            }
            set {
                SetProperty(ref _isTrackingCookiesScanRunning, value);
            }
        }

        public double TrackingCookiesOpacity {
            get {
                return _trackingCookiesOpacity;
            }
            set {
                SetProperty(ref _trackingCookiesOpacity, value);
            }
        }

        public double RegistryIssuesOpacity {
            get {
                return _registryIssuesOpacity;
            }
            set {
                SetProperty(ref _registryIssuesOpacity, value);
            }
        }

        public double RegistryFragmentsOpacity {
            get {
                return _registryFragmentsOpacity;
            }
            set {
                SetProperty(ref _registryFragmentsOpacity, value);
            }
        }

        public double JunkFilesOpacity {
            get {
                return _junkFilesOpacity;
            }
            set {
                SetProperty(ref _junkFilesOpacity, value);
            }
        }

        public double SpywareOpacity {
            get {
                return _spywareOpacity;
            }
            set {
                SetProperty(ref _spywareOpacity, value);
            }
        }

        public double SoftwareUpdaterOpacity {
            get {
                return _softwareUpdaterOpacity;
            }
            set {
                SetProperty(ref _softwareUpdaterOpacity, value);
            }
        }

        #endregion
        #region ScanInProgress Form Commands

        public DelegateCommand ShowAutCloseBrowserInfo { get; private set; }

        /// <summary>
        /// Shows a modal OK dialog explaining the option to close open browsers before cleaning
        /// them.
        /// </summary>
        private void ExecuteShowAutCloseBrowserInfo() {
            FennolinMessageBox.ShowDialog("Browser Cleaning", "Automatically close browsers", "Checking this option will close all open browsers before cleaning them.", FennoLinMessageBoxType.OK);
        }

        private bool CanExecuteShowAutCloseBrowserInfo() {
            return true;
        }

        /// <summary>
        /// Enabled only while _ctsScan exists; ObservesProperty makes Prism re-query that check
        /// whenever IsScanningCompleted changes.
        /// </summary>
        public ICommand CancelScanningCommand {
            get { return _cancelScanningCmd ?? (_cancelScanningCmd = new DelegateCommand(ExecuteCancelScanning, CanExecuteCancelScanning).ObservesProperty(() => IsScanningCompleted)); }
        }

        private void ExecuteCancelScanning() {
            // Cancels the token that ExecuteStartCleaning passed to StartFixTask; does nothing
            // once _ctsScan has been reset to null.
            _ctsScan?.Cancel();
        }

        private bool CanExecuteCancelScanning() {
            return _ctsScan != null;
        }

        /// <summary>
        /// Created on first access and re-evaluated whenever IsScanningCompleted changes.
        /// </summary>
        public ICommand StartCleaningCommand {
            get { return _startCleaningCmd ?? (_startCleaningCmd = new DelegateCommand(ExecuteStartCleaning, CanExecuteStartCleaning).ObservesProperty(() => IsScanningCompleted)); }
        }
        /// <summary>
        /// Optional hook awaited after a background auto clean; an exception from it is logged and
        /// does not stop the result notification.
        /// </summary>
        public System.Func<System.Threading.Tasks.Task<int>> DriversAfterAutoClean { get; set; }

        // After a clean, updates the programs that the user set to update automatically; programs that are open are skipped.
        private async System.Threading.Tasks.Task<int> AutoUpdateProgramsAfterClean() {
            try {
                // Returns 0 without doing any work when the feature is off, no updater exists, or
                // the current scan yields no picks.
                if (!AutoUpdatePrograms.IsOn || _softwareUpdater == null) { return 0; }
                var scan = SoftwareUpdateScan;
                if (AutoUpdatePrograms.Picks(scan).Count == 0) { return 0; }
                // Runs on a thread-pool thread so the updates and process checks do not block the
                // UI; the scan snapshot taken above is the one passed in.
                var output = await System.Threading.Tasks.Task.Run(() => {
                    var logic = new WindowsProgramProcesses();
                    // The predicate treats a program as open when RunningPrograms.Find matches any
                    // process for it, using its install location; logic.List() runs once per
                    // program checked, so each check sees a fresh process list. Creating a restore
                    // point is passed as a callback for RunUnattended to invoke.
                    return AutoUpdatePrograms.RunUnattended(scan, _softwareUpdater,
                        u => RunningPrograms.Find(u, logic.List(), RunningPrograms.InstallLocationOf(u.Name)).Count > 0,
                        null, () => WindowsRepairService.CreateRestorePoint("DraleRel: before automatic program updates"));
                });
                foreach (var l in output.Lines) { _logger.Info("[AutoUpdatePrograms] " + l); }
                _logger.Info("[AutoUpdatePrograms] updated " + output.Updated + ", open (skipped) " + output.SkippedOpen + ", failed " + output.Failed + ", restart needed " + output.RestartNeeded);
                // A failure to record activity is swallowed so it cannot turn a successful update
                // count into 0.
                if (output.Updated > 0) { try { ActivityLog.Add("cat:Software Updater", output.Updated, 0, null); } catch (Exception) { } }
                return output.Updated;
            } catch (Exception ex) {
                _logger.Error("[AutoUpdatePrograms] " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// async void command handler that must run on the UI thread; a call from another thread
        /// re-posts itself to the dispatcher and returns at once.
        /// </summary>
        private async void ExecuteStartCleaning() {
            var dispatcher = System.Windows.Application.Current.Dispatcher;

            if (!dispatcher.CheckAccess()) {
                dispatcher.BeginInvoke(new Action(ExecuteStartCleaning));
                return;
            }

            // The current delete option is saved for restoring after the clean; a pending override
            // from SetScanResults replaces it for this run only, and the flag is cleared so later
            // cleans use the setting.
            var currentFileDeleteOption = _applicationSettings.FileDeleteOption;
            if (overrideShredType) {
                _applicationSettings.FileDeleteOption = shredTypeOverride;
                overrideShredType = false;
            }
            // Locked-file state is reset so only files locked during this clean are reported.
            ShowLockedFilesDetails = false;
            LockedFilesSize = 0;
            LockedFiles = new System.Collections.ObjectModel.ObservableCollection<FileInfo>();
            // A new token source for each clean; while it exists CancelScanningCommand can
            // execute, and it is set to null once cleaning ends.
            _ctsScan = new System.Threading.CancellationTokenSource();
            var token = _ctsScan.Token;

            if (!CanExecuteStartCleaning()) {
                throw new InvalidOperationException();
            }

            // The scheduled clean closes browsers only when the user is away.
            List<string> scheduledBrowserResults = UnattendedClean ? await CloseBrowsersIfAwayForScheduledClean() : null;

            SubscriptionUtils su = new SubscriptionUtils();
            // For an uninstaller clean, unless the registration status is RegisteredServerError,
            // every item under the "Applications" root category is switched on; null item lists
            // and null items are skipped.
            if (IsUninstallerClean && su.getRegistrationStatus("", false) != RegistrationResponseTypes.RegisteredServerError) {
                foreach (var e in _errors) {
                    foreach (var i in e.Items ?? new List<IErrorItem>()) {
                        if (i != null) {
                            if (i.RootCategory == "Applications") {
                                i.ShouldFix = true;
                            }
                        }

                    }
                }
            }

            // Unattended cleans let LeaveRunningBrowsers decide from the close results;
            // interactive cleans show the close-browsers popup only when the new UI does not
            // handle browsers and the status is RegisteredServerError.
            ScheduledBrowserOutcome scheduledBrowserCloseOutcome = null;
            if (UnattendedClean) {
                scheduledBrowserCloseOutcome = LeaveRunningBrowsers(_errors, scheduledBrowserResults);
            } else if (!NewUiHandlesBrowsers && su.getRegistrationStatus("", false) == RegistrationResponseTypes.RegisteredServerError) {
                FennoLin.Utils.ViewsUtils.ShowCloseBrowsersPopupView(_errors);
            }

            // Counts the items marked to fix, and the spyware share, for the final notification.
            // Example: groups with 3 and 2 checked items, the second of type Spyware, give
            // itemsToFix 5 and spywareToFix 2. An exception stops counting and leaves the partial
            // totals.
            int itemsToFix = 0;
            int spywareToFix = 0;
            try {
                foreach (var e in _errors) {
                    int n = (e.Items ?? new List<IErrorItem>()).Count(i => i != null && i.ShouldFix);
                    itemsToFix += n;

                    if (e.MachineErrorType == ErrorTypes.Spyware) {
                        spywareToFix += n;
                    }
                }
            } catch (Exception) {
            }
            FixStatus = "Cleaning Your PC";

            // The clean history reuses the scan's id so both records share it; without a scan id a
            // new id of "Scan_" plus a GUID is made.
            if (_scanHistroyRepository.ScanId != null) {
                _cleanHistroyRepository.ScanId = _scanHistroyRepository.ScanId;
            } else {
                _cleanHistroyRepository.ScanId = "Scan_" + Guid.NewGuid().ToString();
            }

            // Zeroed atomically before the clean so the count read afterwards covers this run
            // only.
            System.Threading.Interlocked.Exchange(ref _leftWithoutBackup, 0);

            // Auto scans switch to normal priority for the clean itself.
            if (isAutoScan) { BackgroundScanMode.NormalPriorityForClean(); }

            // Cleaning runs with the token from _ctsScan; both history ids are cleared afterwards
            // so the next scan starts with none.
            await StartFixTask(_errors, token);
            //Reset Clean History
            _cleanHistroyRepository.ScanId = null;
            _scanHistroyRepository.ScanId = null;

            // Old history is cleared on a thread-pool thread without awaiting it; neither its
            // completion nor any exception is observed.
            _ = System.Threading.Tasks.Task.Run(() => {
                _cleanHistroyRepository.ClearOldData();
            });

            PrepareCompleteScreen();
            UpdateFlags(9);

            // With _ctsScan null, CanExecuteCancelScanning returns false.
            _ctsScan = null;

            // Restores the delete option saved before any override was applied.
            _applicationSettings.FileDeleteOption = currentFileDeleteOption;

            // Yields until the dispatcher is idle so pending UI work, such as rendering the
            // completion state, runs before the locked-files offer.
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            OfferRemovalOfLockedFilesAtRestart(!isAutoScan);

            if (isAutoScan && BackgroundScanMode.IsActive) {
                // Items not removed are the locked files plus those left without backup;
                // CompareExchange with 0 and 0 reads the counter atomically without changing it.
                // Example: 40 to fix, 3 locked and 2 left gives notRemoved 5 and cleaned 35;
                // Math.Max keeps cleaned at 0 if notRemoved exceeds itemsToFix.
                int notRemoved = (LockedFiles?.Count ?? 0) + System.Threading.Interlocked.CompareExchange(ref _leftWithoutBackup, 0, 0);
                int cleaned = Math.Max(0, itemsToFix - notRemoved);
                // Program updates and the driver hook run in this order after the clean and before
                // the message is built, so their results can be reported in it.
                int programsUpdated = await AutoUpdateProgramsAfterClean();
                try { if (DriversAfterAutoClean != null) await DriversAfterAutoClean(); } catch (Exception ex) { _logger.Error("[drivers] after scheduled clean", ex); }
                var message = BackgroundScanMode.BuildMessage(cleaned, spywareToFix, notRemoved, true, itemsToFix);
                message = WithOpenBrowsersNote(message, scheduledBrowserCloseOutcome);
                // The programs-updated text is appended only when at least one program was
                // updated.
                if (programsUpdated > 0) { message += " " + Loc.P("Home.Tray.ProgramsUpdated", programsUpdated); }
                // The second argument is true when something was left behind or spyware was
                // counted.
                BackgroundScanMode.ShowResultNotification(message, notRemoved > 0 || spywareToFix > 0, true);
            } else if (isAutoScan) {
                ExitLog.Reason("auto-scan finished: close");
                System.Windows.Application.Current.Shutdown();
            }

            // Custom scan locations are reloaded at the end of the clean sequence.
            ReloadCustomScanLocations();
        }
        #endregion
    }
}
