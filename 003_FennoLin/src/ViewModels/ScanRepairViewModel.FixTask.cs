/*
 * Runs the clean phase of the scan-and-repair flow and holds the bindable state the views read.
 * StartFixTask resets the counters on the caller's thread. It then runs the browser handling, the
 * out-of-process fix and the offer to remove locked files on a background task, in that order. Its
 * continuation marks the clean as completed or as cancelled or stalled, then refreshes command
 * states on the UI dispatcher. UpdateFlags turns a stage number into tab flags, a step and a page
 * title. The browser helpers share SQLiteUtils.OpenUnattended, SQLiteUtils.InUseBy and
 * ScanWatchdog with the scanning code, and they also share the _errors field.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Prism.Commands;
using Services;
using Services.Definitions;
using Services.Interfaces;
using Services.Localization;
using Services.Models;
using Services.Models.Antispyware;
using Services.Utils;
using FennoLin.Converters;
using FennoLin.Interfaces.ViewModels;
using Prism.Mvvm;
using Services.Cleaning;
using FennoLin.Utils;
using FennoLin.Views;
using FennoLin.ViewModels.Antispyware;
using FennoLin.ViewModels.AppScanner;

namespace FennoLin.ViewModels
{
    internal partial class ScanRepairViewModel : BindableBase, IScanRepairViewModel
    {
        /// <summary>
        /// Schedules files that are still in use for removal at restart, then asks the user about
        /// restarting, but only when interactive is true. When interactive is false it schedules
        /// the files and returns without showing anything.
        /// </summary>
        private void OfferRemovalOfLockedFilesAtRestart(bool interactive)
        {
            try
            {
                // A null LockedFiles is treated as an empty list, so nothing is scheduled and no
                // prompt appears.
                var paths = (LockedFiles ?? new ObservableCollection<System.IO.FileInfo>()).Select(f => f.FullName).ToList();
                if (paths.Count == 0)
                    return;
                // The log lists at most 30 paths. For example, 45 paths log the first 30 followed
                // by " (+15 more)". The inner try keeps a logging failure from stopping the
                // scheduling.
                try { _logger.Info($"[Clean] in use, removed at restart: {string.Join(" | ", paths.Take(30))}{(paths.Count > 30 ? $" (+{paths.Count - 30} more)" : "")}"); } catch (System.Exception) { /* best-effort logging */ }
                // The Count of the returned value is the number that both the event and the
                // dialogs report.
                var stillLocked = Services.Utils.RebootRemovalUtils.ScheduleForRemovalAtRestart(paths, _logger);

                if (!interactive)
                    return;

                // With the new UI, the RestartToFinish event receives the count instead of the
                // dialogs being shown, and it is raised only when at least one file is still
                // locked.
                if (NewUiHandlesBrowsers)
                {
                    if (stillLocked.Count > 0)
                        RestartToFinish?.Invoke(stillLocked.Count);
                    return;
                }

                if (stillLocked.Count == 0)
                    return;
                // Restarting takes two OK answers: the first dialog chooses "restart now" over
                // "later", and the second confirms it.
                var ask = FennolinMessageBox.ShowDialog(Loc.T("Legacy.RestartToFinish.Title"),
                    Loc.P("Legacy.RestartToFinish.Items", stillLocked.Count),
                    Loc.T("Legacy.RestartToFinish.Body"),
                    FennoLinMessageBoxType.OKCancel, Loc.T("Legacy.RestartToFinish.RestartNow"), false, false, "", null, 600, 265, TextAlignment.Center, Loc.T("Legacy.RestartToFinish.RestartLater"));
                if (ask != FennoLinMessageBoxResult.OK)
                    return;
                var confirm = FennolinMessageBox.ShowDialog(Loc.T("Legacy.RestartNow.Title"),
                    Loc.T("Legacy.RestartNow.Subtitle"),
                    Loc.T("Legacy.RestartNow.Body"),
                    FennoLinMessageBoxType.OKCancel, Loc.T("Legacy.RestartNow.Restart"), false, false, "", null, 600, 265, TextAlignment.Center, Loc.T("Legacy.Dialog.Cancel"));
                if (confirm == FennoLinMessageBoxResult.OK)
                    Services.Utils.RebootRemovalUtils.RestartComputer();
            }
            catch (System.Exception ex)
            {
                // Exceptions are logged and not rethrown, so the fix task reaches its continuation
                // either way.
                _logger.Error("[OfferRemovalOfLockedFilesAtRestart] " + ex.Message);
            }
        }
        /// <summary>
        /// Builds a stats link from the four result groups and opens it with
        /// ProcessUtils.StartDownloadBrowser.
        /// </summary>
        private void OpenStatsUrl(string hostRoot)
        {
            var utilities = new SubscriptionUtils();
            var conv = new CleanOptionsHeaderStatsConverter();
            var count = DateTime.Now - RegistryUtils.GetFennoLinInstallDate();

            // Each converter output is tagged by its parameter, and the four outputs are joined
            // with ";" before being Base64-encoded into p0.
            var regsum = conv.Convert(RegistryErrors, null, "registry", null) +
                         ";" + conv.Convert(SpywareErrors, null, "spy", null) +
                         ";" + conv.Convert(TrackingCookiesErrors, null, "cookie", null) +
                         ";" + conv.Convert(JunkFileErrors, null, "junk", null);
            // wkx is the week number since install, counted from 1. For example, 20 days gives
            // 20/7 + 1 = 3.857, which the int cast truncates to 3, and days 0 to 6 give 1.
            var url = hostRoot + "?p0=" + utilities.Base64Encode(regsum) + "&src=" + _popupSourceService.SourcePopup +
                      "&wkx=" + ((int)(count.TotalDays / 7 + 1)).ToString();
            // The notification count is added for every popup source except "app-scan".
            if (_popupSourceService.SourcePopup != "app-scan") url += "&n=" + _popupSourceService.ScanNotificationCount;
            ProcessUtils.StartDownloadBrowser(url, Constants.FennoLinGotToWebsiteForKey);
        }

        public ICommand BackToScanView
        {
            // The command is created once and rechecks CanGoBackToScanView whenever
            // IsFixingCompleted changes.
            get { return _backToScanCmd ?? (_backToScanCmd = new DelegateCommand(ExecuteBacktoScanView, CanGoBackToScanView).ObservesProperty(() => IsFixingCompleted)); }
        }

        private void ExecuteBacktoScanView()
        {
            // A direct call made while going back is not allowed throws instead of changing the
            // tabs.
            if (!CanGoBackToScanView())
                throw new InvalidOperationException();

            // Stage 1 selects the steps tab and sets step 0 with the title "SCAN".
            UpdateFlags(1);
        }
        private void SetUpdateProgressInfo()
        {
            UpdateFixExtra = 0;
            UpdateFixStep = 0;
        }

        /// <summary>
        /// DefragFixExtra becomes 15 when at least one fragment is marked to be fixed. It stays 0
        /// when fragments is null or nothing is marked.
        /// </summary>
        private void SetDefragProgressInfo()
        {
            DefragFixExtra = 0;
            if (fragments == null) return;
            var defragErrorItem = fragments?.Where(f => f.ShouldFix)?.FirstOrDefault();
            if (defragErrorItem != null && defragErrorItem.ShouldFix)
            {
                DefragFixExtra = 15;
            }
            Console.WriteLine($"DefragFixExtra: {DefragFixExtra}");
        }

        /// <summary>
        /// Starts the clean and returns the task that includes the continuation. The reset runs
        /// synchronously, before Task.Run, so bindings show zero counters and the clean tab right
        /// away.
        /// </summary>
        Task StartFixTask(IEnumerable<ErrorModel> _errors, System.Threading.CancellationToken cancellationToken)
        {
            IsFixingCompleted = false;
            IsCleanTabEnabled = true;

            TotalJunkCleaned = 0;
            TotalRegIssuesCleaned = 0;
            SetDefragProgressInfo();
            SetUpdateProgressInfo();

            var task = Task.Run(async () => {
                // Idle browsers are closed first so that LeaveRunningBrowsers sees only the ones
                // still open. The names closed here seed that outcome.
                var closedAway = await CloseBrowsersIfAwayForScheduledClean();
                var outcome = LeaveRunningBrowsers(_errors, closedAway);
                await SQLiteUtils.FixOutOfProcess(_errors, this, cancellationToken);
                // The restart prompt is interactive only when the clean was not cancelled and
                // someone is there to answer it.
                OfferRemovalOfLockedFilesAtRestart(interactive: !cancellationToken.IsCancellationRequested && !UnattendedClean);
                // Unattended cleans have no prompt to show, so the browser outcome is appended to
                // the status text instead.
                if (UnattendedClean && !cancellationToken.IsCancellationRequested)
                    StatusMessage = WithOpenBrowsersNote(StatusMessage, outcome);
            }).ContinueWith(t => {
                // The continuation runs whether or not the body faulted. A stalled watchdog, a
                // failure or a cancellation leaves IsFixingCompleted false and turns the detect
                // tab back on.
                if (t.IsFaulted)
                    _logger.Error("[StartFixTask] clean failed", t.Exception);
                if (ScanWatchdog.Wedged || cancellationToken.IsCancellationRequested || t.IsFaulted)
                {
                    IsFixingCompleted = false;
                    IsDetectTabEnabled = true;
                    DisplayStatusMessage(StatusMessage = cancellationToken.IsCancellationRequested
                        ? "Clean cancelled before it finished — the scan is still running. Some items may not have been removed."
                        : "The clean stalled on a step and DraleRel stopped waiting on it — the scan is still running. Restart DraleRel if it keeps happening.");
                    // CommandManager.InvalidateRequerySuggested is posted to the UI dispatcher so
                    // that commands such as BackToScanView evaluate CanExecute again.
                    return ViewService.UIDispatcher.InvokeAsync(() => { CommandManager.InvalidateRequerySuggested(); });
                }
                IsFixingCompleted = true;
                IsCleanResultsTabEnabled = true;
                CleanResultsViewModel.UpdateCleanStat();

                // The total adds up Locations across every row of CleanResults.
                DisplayStatusMessage(StatusMessage = $"Total locations cleaned: {CleanResults.Sum(i => i.Locations)}");

                return ViewService.UIDispatcher.InvokeAsync(() => { CommandManager.InvalidateRequerySuggested(); });
            });
            return task;
        }

        bool CanExecuteStartCleaning()
        {
            return true;
        }

        public ulong LockedFilesSize
        {
            get
            {
                return _lockedFilesSize;
            }
            set
            {
                SetProperty(ref _lockedFilesSize, value);
            }
        }

        public bool ShowLockedFilesDetails
        {
            get
            {
                return _showLockedFilesDetails;
            }
            set
            {
                SetProperty(ref _showLockedFilesDetails, value);
            }
        }

        /// <summary>
        /// OfferRemovalOfLockedFilesAtRestart reads this collection, and a null value there counts
        /// as no locked files.
        /// </summary>
        public ObservableCollection<System.IO.FileInfo> LockedFiles
        {
            get
            {
                return _lockedFiles;
            }
            set
            {
                SetProperty(ref _lockedFiles, value);
            }
        }

        public DelegateCommand ShowLockedFilesInfoCommand { get; private set; }

        /// <summary>
        /// Shows a fixed explanatory dialog, 700 by 320 with left-aligned text, and has no other
        /// effect.
        /// </summary>
        private void ExecuteShowLockedFilesInfoCommand()
        {
            FennolinMessageBox.ShowDialog("Locked Files", "",
                  "Locked files are currently being used by another program and cannot be removed by any third party program like DraleRel. Disabling the program that locked these files, uninstalling that program or restarting your computer often unlocks these files so they can be removed. This is normal, the files are safe and we recommend leaving them as is. DraleRel believes in full transparency and displays all locked files. You may experience different results reported with other programs if they hide locked files or try to remove them and fail.",
                  FennoLinMessageBoxType.OK, "OK", false, false, "", null, 700, 320, System.Windows.TextAlignment.Left);
        }

        private bool CanExecuteShowLockedFilesInfoCommand()
        {
            return true;
        }

        public ICommand RestoreDefaultSettingsCommand
        {
            get { return _restoreDefaultSettingsCommand ?? (_restoreDefaultSettingsCommand = new DelegateCommand(ExecuteRestoreDefaultSettingsCommand, CanExecuteRestoreDefaultSettingsCommand).ObservesProperty(() => IsScanningCompleted)); }
        }

        /// <summary>
        /// Uses reflection to restore defaults. For every non-null property of ScanSettings, each
        /// bool property on that object is set to true, except names containing "SavedPasswords",
        /// which are set to false.
        /// </summary>
        private void ExecuteRestoreDefaultSettingsCommand()
        {
            var settings = ScanSettings.GetType().GetProperties();
            foreach (var setting in settings)
            {
                object _subset = setting.GetValue(ScanSettings);
                if (_subset != null)
                {
                    foreach (PropertyInfo prop in _subset.GetType().GetProperties().Where(p=>p.PropertyType == typeof(bool)))
                    {
                        if (prop.Name.Contains("SavedPasswords"))
                            prop.SetValue(_subset, false);
                        else 
                        prop.SetValue(_subset, true);
                    }
                }
            }
            // All app scan entries are selected again.
            AppScanSettings.ForEach(a =>
            {
                a.IsSelected = true;
            });
            // Spyware options are rebuilt only when the product is activated. Drive options then
            // go through the spyware checked handler so that their dependent state follows the new
            // selection.
            if (IsActivated)
            {
                this.SpywareScanSettings = PCUtils.GetSpywareOptionViewModels().Select(s => new SpywareOptionInfoViewModel(s, IsActivated)).ToList();
                this.SpywareScanSettings.ForEach(a =>
                {
                    a.IsSelected = true;
                });
                this.SpywareScanSettings.Where(o => o.IsDriveOption).ToList().ForEach(o =>
                {
                    ExecuteSpywareOptionCheckedCommand(o);
                });
            }
            // Assigning null first means the property goes through a different value, even when
            // the service hands back the same Settings object.
            ScanSettings = null;
            ScanSettings = _scanningService.Settings;
            // These handlers run after ScanSettings has been reassigned, so they see the restored
            // flags. Each group name is passed as a literal string.
            ExecuteOptionCheckedCommand("Registry Issues");
            ExecuteOptionCheckedCommand("Chrome");
            ExecuteOptionCheckedCommand("Opera");
            ExecuteOptionCheckedCommand("Firefox");
            ExecuteOptionCheckedCommand("Internet Explorer");
            ExecuteOptionCheckedCommand("Edge");
            ExecuteOptionCheckedCommand("Windows");
            ExecuteAppsOptionCheckedCommand();
        }

        private bool CanExecuteRestoreDefaultSettingsCommand()
        {
            return true;
        }


        public bool IsDetectTabEnabled
        {
            get
            {
                return _isDetectTabEnabled;
            }
            private set
            {
                SetProperty(ref _isDetectTabEnabled, value);
            }
        }

        public bool IsUninstallerClean
        {
            get
            {
                return _isUninstallerClean;
            }
            private set
            {
                SetProperty(ref _isUninstallerClean, value);
            }
        }

        public long FileSizeCount { get; private set; }

        // True for an automatic scan or a background scan, when nobody is there to answer a prompt.
        private bool UnattendedClean => IsAutoScan || BackgroundScanMode.IsActive;

        /// <summary>
        /// Scheduled-clean behaviour for browsers that are away: close the ones that are idle
        /// so they can be cleaned, and return what was closed.
        /// </summary>
        private async Task<List<string>> CloseBrowsersIfAwayForScheduledClean()
        {
            var closed = new List<string>();
            try
            {
                if (ScheduledBrowsers.Load() != ScheduledBrowserChoice.CloseIfAway)
                    return closed;

                var processes = new WindowsBrowserProcesses();
                // Only running browsers that have checked items in the _errors field are
                // considered. A null field counts as empty.
                var running = OpenBrowsers.Running(processes, OpenBrowsers.WithCheckedItems((_errors ?? Enumerable.Empty<ErrorModel>()).ToList()));
                foreach (var r in running)
                {
                    // Idle time is read again for each browser, because closing the previous one
                    // takes time during which the user may have come back.
                    var idle = ScheduledBrowsers.Idle();
                    if (ScheduledBrowsers.Decide(ScheduledBrowserChoice.CloseIfAway, idle) != ScheduledBrowserAction.CloseIt)
                    {
                        _logger.Info($"[browsers] scheduled clean: {r.Browser.DisplayName} open, user active ({(int)idle.TotalMinutes} min idle): not closed");
                        continue;
                    }

                    _logger.Info($"[browsers] scheduled clean: {r.Browser.DisplayName} open, no input for {(int)idle.TotalMinutes} min: closing it to clean it (setting: close if away)");
                    // Browsers are closed one at a time on the thread pool. A browser counts as
                    // closed only when it is missing from outcome.StillOpen.
                    var outcome = await Task.Run(() => OpenBrowsers.CloseAndSettle(processes, new[] { r }, m => _logger.Info(m)));
                    // CloseAndSettle leaves whatever would not close in outcome.StillOpen
                    if (!outcome.StillOpen.Any(b => b.Id == r.Browser.Id))
                    {
                        closed.Add(r.Browser.DisplayName);
                        // The cookies are checked again only for a browser that actually closed.
                        await RecheckSkippedCookies(r.Browser.DisplayName);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop. Browsers closed before it are still returned and
                // still count in the outcome.
                _logger.Error("[browsers] scheduled clean: close if away", ex);
            }
            return closed;
        }

        /// <summary>
        /// After we close a browser, scan its cookies again if they were left open during the scan.
        /// </summary>
        private async Task<bool> RecheckSkippedCookies(string browserName)
        {
            // The item key is the browser name followed by " cookies", for example "Chrome
            // cookies", and it must match the keys of SQLiteUtils.OpenUnattended.
            var item = browserName + " cookies";
            var type = ScheduledBrowsers.CookieType(browserName);
            // Returns false without scanning when the browser has no cookie type or was not
            // recorded as open during the unattended scan.
            if (type == null || !SQLiteUtils.OpenUnattended.ContainsKey(item))
                return false;
            // The item is removed from InUseBy and unskipped before the recheck, so that the new
            // scan is not skipped again.
            SQLiteUtils.InUseBy.TryRemove(item, out _);
            ScanWatchdog.Unskip("cookies", item);
            var found = await RecheckCookiesAsync(type.Value);
            _logger.Info($"[browsers] {item} checked after the browser closed: {found} found");
            return true;
        }

        /// <summary>
        /// Uncheck every remaining item for each browser that is still running, and record what
        /// happened. Returns what was closed, what will be cleaned next time
        /// (setting: <see cref="ScheduledBrowserChoice.CloseOnNextClean"/>) and what was skipped
        /// (setting: <see cref="ScheduledBrowserChoice.SkipRunningBrowsers"/>).
        /// </summary>
        private ScheduledBrowserOutcome LeaveRunningBrowsers(IEnumerable<ErrorModel> errors, List<string> closedAway)
        {
            // Builds the outcome: names from closedAway are copied in, and running browsers then
            // move from ClosedAway to Skipped or NextTime.
            var o = new ScheduledBrowserOutcome();
            if (closedAway != null)
                o.ClosedAway.AddRange(closedAway);

            try
            {
                var choice = ScheduledBrowsers.Load();
                var list = (errors ?? Enumerable.Empty<ErrorModel>()).ToList();
                var browsers = OpenBrowsers.WithCheckedItems(list);
                // With no checked browser items, the outcome holds only the closedAway names.
                if (browsers.Count == 0)
                    return o;

                var running = OpenBrowsers.Running(new WindowsBrowserProcesses(), browsers);
                foreach (var r in running)
                {
                    // Every item in every error model that maps to this browser is unchecked, so
                    // the following fix step leaves it alone.
                    foreach (var errorModel in list)
                        foreach (var item in errorModel.Items ?? new List<IErrorItem>())
                            if (item != null && OpenBrowsers.ForItem(errorModel.MachineErrorType.ToString(), item) is var b && b != null && b.Id == r.Browser.Id)
                                item.ShouldFix = false;

                    var name = r.Browser.DisplayName;
                    // A browser that was counted as closed but is still found running is taken out
                    // of ClosedAway.
                    o.ClosedAway.Remove(name);
                    // Any setting other than SkipRunningBrowsers, including CloseIfAway when the
                    // user was active, puts the browser in NextTime.
                    if (choice == ScheduledBrowserChoice.SkipRunningBrowsers)
                    {
                        // The Contains checks stop a browser from being listed twice when it
                        // appears more than once in the running set.
                        if (!o.Skipped.Contains(name)) o.Skipped.Add(name);
                    }
                    else
                    {
                        if (!o.NextTime.Contains(name)) o.NextTime.Add(name);
                    }
                    _logger.Info($"[browsers] scheduled clean: {name} is running, not closed; {(choice == ScheduledBrowserChoice.SkipRunningBrowsers ? "skipped (setting: skip it)" : "cleaned next time")}");
                }
            }
            catch (Exception ex)
            {
                // After an exception the outcome may be partly filled, and items unchecked before
                // the failure stay unchecked.
                _logger.Error("[browsers] scheduled clean: open browsers", ex);
            }

            return o;
        }

        /// <summary>
        /// Append a one-line note for the browsers that were skipped because they were running,
        /// so the outcome is on the message the user sees.
        /// </summary>
        private static string WithOpenBrowsersNote(string message, ScheduledBrowserOutcome o)
        {
            // Builds the note from browsers that were open during the unattended scan and are in
            // none of the outcome lists, together with the three lists. A null outcome counts as
            // nothing handled.
            try
            {
                var handled = o == null ? new List<string>() : o.ClosedAway.Concat(o.NextTime).Concat(o.Skipped).ToList();
                var note = ResultRows.OpenBrowsersNote(ResultRows.BrowsersOf(SQLiteUtils.OpenUnattended.Keys).Where(b => !handled.Contains(b)), o?.NextTime, o?.Skipped, o?.ClosedAway);
                // When there is no note the message is returned unchanged. Otherwise the note is
                // joined to it with a single space.
                return note == null ? message : message + " " + note;
            }
            catch (Exception)
            {
                // Any failure falls back to the original message, so the status text is never
                // lost.
                return message;
            }
        }

        public bool IsFinalStep
        {
            // True only when both tabs are enabled. UpdateFlags never sets both, but StartFixTask
            // enables the clean tab and a cancelled or stalled continuation enables the detect
            // tab.
            get { return IsDetectTabEnabled && IsCleanTabEnabled; }
        }

        public bool IsCleanTabEnabled
        {
            get
            {
                return _isCleanTabEnabled;
            }
            private set
            {
                SetProperty(ref _isCleanTabEnabled, value);
            }
        }

        public string ActivationCode { get; private set; }
        /// <summary>
        /// Each stage enables exactly one tab flag, and stage 9 enables clean results.
        /// UpdateCurrentStep then accepts only stages 1, 2, 3, 4 and 9, and any other value throws
        /// ArgumentException after the flags are already set.
        /// </summary>
        private void UpdateFlags(int stage)
        {
            IsStepsTabEnabled = stage == 1;
            IsScanTabEnabled = stage == 2;
            IsDetectTabEnabled = stage == 3;
            IsCleanTabEnabled = stage == 4;
            IsFixTabEnabled = stage == 5;
            IsContactTabEnabled = stage == 6;
            IsCleanResultsTabEnabled = stage == 9;
            RaisePropertyChanged("IsCleanTabEnabled");
            RaisePropertyChanged("IsCleanResultsTabEnabled");
            UpdateCurrentStep(stage);
        }

        /// <summary>
        /// Stage 1 maps to step 0 with the title "SCAN". Stage 2 maps to step 1. Stages 3 and 4 map
        /// to step 2 with the title "RESULTS". Stage 9 maps to step 4. Stages 2 and 9 keep the
        /// current title.
        /// </summary>
        private void UpdateCurrentStep(int stage)
        {
            switch (stage)
            {
                case 1:
                    this.Step = 0;
                    this.PageTitle = "SCAN"; break;
                case 2:
                    this.Step = 1; break;
                case 3:
                case 4:
                    this.PageTitle = "RESULTS";
                    this.Step = 2; break;
                case 9:
                    this.Step = 4; break;
                default:
                    throw new ArgumentException("Unexpected stage value", "stage");
            }
            // Step is announced explicitly after the switch, so every valid stage raises it.
            OnPropertyChanged(() => Step);
        }

        /// <summary>
        /// The progress properties notify bindings through SetProperty, which raises a change only
        /// when the value differs.
        /// </summary>
        public int RegIssuesCleanProgress
        {
            get { return regIssuesCleanProgress; }
            set { SetProperty(ref regIssuesCleanProgress, value); }
        }

        public int JunkCleanProgress
        {
            get { return junkCleanProgress; }
            set { SetProperty(ref junkCleanProgress, value); }
        }

        public int SpywareCleanProgress
        {
            get { return spywareCleanProgress; }
            set { SetProperty(ref spywareCleanProgress, value); }
        }

        public int TrackersCleanProgress
        {
            get { return trackersCleanProgress; }
            set { SetProperty(ref trackersCleanProgress, value); }
        }

        /// <summary>
        /// The setter is private, but the same _errors field is read directly by
        /// CloseBrowsersIfAwayForScheduledClean.
        /// </summary>
        public IEnumerable<ErrorModel> Errors
        {
            get { return _errors; }
            private set
            {
                SetProperty(ref _errors, value);
            }
        }
        
        public int TotalErrorsFound
        {
            get
            {
                return _totalErrorsFound;
            }
            set
            {
                SetProperty(ref _totalErrorsFound, value);
            }
        }

        /// <summary>
        /// These four groups (junk files, cookies, registry and spyware) are the inputs that
        /// OpenStatsUrl summarises.
        /// </summary>
        public ObservableCollection<ErrorGroupPlus> JunkFileErrors
        {
            get { return _junkFileErrors; }
            set
            {
                SetProperty(ref _junkFileErrors, value);
            }
        }

        public ObservableCollection<ErrorGroup> TrackingCookiesErrors
        {
            get { return _trackingCookieErrors; }
            set
            {
                SetProperty(ref _trackingCookieErrors, value);
            }
        }

        public ObservableCollection<ErrorGroup> RegistryErrors
        {
            get { return _registryErrors; }
            set
            {
                SetProperty(ref _registryErrors, value);
            }
        }

        public ObservableCollection<ErrorGroup> SpywareErrors
        {
            get { return _spywareErrors; }
            set
            {
                SetProperty(ref _spywareErrors, value);
            }
        }

        public SoftwareUpdateScanResult SoftwareUpdateScan
        {
            get { return _softwareUpdateScan; }
            set
            {
                SetProperty(ref _softwareUpdateScan, value);
            }
        }

        public ObservableCollection<ErrorGroup> SoftwareUpdaterErrors
        {
            get { return _softwareUpdaterErrors; }
            set
            {
                SetProperty(ref _softwareUpdaterErrors, value);
            }
        }

        public ObservableCollection<ErrorGroup> RegistryFragmentsErrors
        {
            get { return _registryFragmentsErrors; }
            set
            {
                SetProperty(ref _registryFragmentsErrors, value);
            }
        }

    }
}
