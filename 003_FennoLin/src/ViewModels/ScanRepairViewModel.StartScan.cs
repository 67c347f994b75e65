/*
 * Drives the scan screen. Starting a scan resets every counter and tile, picks AI or manual mode,
 * and runs the registry, junk-file and software-update checks side by side. Each engine runs
 * inside a watchdog category that times it and keeps one failing engine from ending the scan.
 * Findings collect in the shared _fixes list under a lock, and throttled progress subscriptions
 * push live numbers to bound properties. The software check is shared by overlapping scans through
 * _softwareInFlight, and its result can arrive twice, so publishing it is built to be repeated.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using FennoLin.ViewModels.Antispyware;
using FennoLin.Interactions;
using FennoLin.Interfaces.ViewModels;
using FennoLin.Utils;
using Autofac;
using IContainer = Autofac.IContainer;
using Microsoft.Practices.ServiceLocation;
using NLog;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services;
using Services;
using Services.Definitions;
using Services.Infrastructure;
using Services.Interfaces;
using Services.Interfaces.Antispyware;
using Services.Models;
using Services.Reporsitories.Interfaces;
using Services.Settings;
using Services.Utils;

namespace FennoLin.ViewModels
{
    partial class ScanRepairViewModel : BindableBase, IScanRepairViewModel
    {
        public List<SpywareOptionInfoViewModel> SpywareScanSettings
        {
            get => _spywareScanSettings;
            // A private setter through SetProperty, so the list is replaced as a whole and
            // bindings are told only when a different list is set.
            private set => SetProperty(ref _spywareScanSettings, value);
        }

        private void ExecuteBuyProduct()
        {
            if (!CanExecuteBuyProduct())
            {
                throw new InvalidOperationException();
            }

            // Opens the purchase link with a fixed query that tags the request as coming from the
            // advanced-report popup.
            ProcessUtils.StartDownloadBrowser(Constants.BUY_NOW_LINK + "?src=popup01&dtls=advanced-report", Constants.FennoLinGotToWebsiteForKey, true);
        }

        private bool CanExecuteBuyProduct()
        {
            return true;
        }

        private void ExecuteRegisterProduct()
        {
            if (!CanExecuteRegisterProduct())
            {
                throw new InvalidOperationException();
            }

            const string CAPTION = "Registration";

            // The code is read from the notification window's bound value; a null or empty code
            // skips registration, the message box and the window closing altogether.
            string activationCode = _notification.ActivationCode;

            if (null != activationCode && activationCode.ToString().Length > 0)
            {
                SubscriptionUtils reg = new SubscriptionUtils();
                // The message returned here is shown to the user as is, whether or not
                // registration succeeded.
                string doRegMessage = reg.doRegistration(activationCode);

                // After registration activation the reminders need a refresh
                _reminderService.UpdateRemindersByProductRegistrationStatus();
 
                // Modal, so the status query and window closing below wait until the user
                // dismisses the message.
                MessageBox.Show(doRegMessage, CAPTION, MessageBoxButton.OK, MessageBoxImage.Asterisk);

                // Status is queried separately from doRegistration, and only a RegisteredPaid response hides
                // the shell's Register button.
                RegistrationResponseTypes rtype = reg.getRegistrationStatus(activationCode);

                // if key is acceptable we hide Register Now  button
                if (RegistrationResponseTypes.RegisteredPaid == rtype)
                {
                    IShellViewModel shellWindow = ServiceLocator.Current.GetInstance<IContainer>().Resolve<IShellViewModel>();

                    shellWindow.IsRegisterButtonVisible = false;
                }

                // Runs for every outcome of registration, not just a successful one, and closes
                // each open window whose title contains this text.
                CloseWindow("Activation Code Required");
            }
        }

        public static Window GetCurrentFocusedWindow()
        {
            Window window = null;
            // Returns null when keyboard focus is nowhere or sits on an element that is not a
            // Control.
            if (Keyboard.FocusedElement is Control focusedControl)
            {
                window = Window.GetWindow(focusedControl);
            }

            return window;
        }

        public static void CloseWindow(string title)
        {
            // Matches by substring with string.Contains, which is case-sensitive, so every window
            // whose title includes the text is closed, not just the first.
            foreach (Window wnd in Application.Current.Windows)
            {
                if (wnd != null && wnd.Title.Contains(title))
                {
                    wnd.Close();
                }
            }
        }

        private bool CanExecuteRegisterProduct()
        {
            return true;
        }

        public ICommand StartScanningCommand

        {
            get
            {
                // Created once on first read and cached, so RaiseCanExecuteChanged on
                // _startScanningCmd later reaches the same instance the view is bound to.
                return _startScanningCmd ?? (_startScanningCmd = new DelegateCommand(
                    ExecuteStartScanning, CanExecuteStartScanning));
            }
        }

        /// <summary>
        /// Groups tracking-cookie findings by their category
        /// </summary>
        private static ObservableCollection<ErrorGroup> CookieGroups(IEnumerable<ErrorModel> errors)
        {
            // Keeps only file fixes whose category contains "tracking" in any letter case,
            // flattens their items, and regroups them by each item's own category; every group
            // starts marked ShouldFix.
            return new ObservableCollection<ErrorGroup>(
                errors.Where(e => e.FixType == FixTypes.File && e.Category.ToLower().Contains("tracking"))
                    .SelectMany(e => e.Items)
                    .ToList()
                    .GroupBy(e => e.Category)
                    .Select(g => new ErrorGroup
                    {
                        Category = g.Key,
                        Items = new ObservableCollection<IErrorItem>(g.ToList()),
                        ShouldFix = true
                    }));
        }

        /// <summary>
        /// Checks the cookie rules of one type again and swaps the fresh findings into the cleaning list.
        /// Returns how many files were found.
        /// </summary>
        public async Task<int> RecheckCookiesAsync(ErrorTypes type)
        {
            List<ErrorModel> errors;
            // Only the active file rules of the one cookie type are rerun; with none, nothing is
            // scanned and the lists stay as they were.
            var rules = _rulesEngine.GetActiveFileRules().Where(r => r.Category == type).ToList();
            if (rules.Count == 0)
            {
                return 0;
            }

            string previous = FileWalk.RuleCategory;
            // FileWalk.RuleCategory is static, so the new value is seen by every file walk until
            // the finally block puts the old one back, even when the scan throws.
            FileWalk.RuleCategory = "Tracking Cookies";
            List<FileFix> fresh;
            try
            {
                using (var fs = _fileScannerFactory())
                {
                    // Runs with CancellationToken.None, so the scan's cancel does not stop this
                    // recheck; a null result is treated as no findings.
                    fresh = await fs.Scan(ScanSettings, rules, CancellationToken.None) ?? new List<FileFix>();
                }
            }
            finally
            {
                FileWalk.RuleCategory = previous;
            }

            lock (_fixes)
            {
                // Old findings of this type are removed before the fresh ones are added, so a
                // recheck replaces rather than duplicates them; the error snapshot is built inside
                // the same lock so it matches the list.
                _fixes.RemoveAll(f => f is FileFix ff && ff.ErrorType == type);
                _fixes.AddRange(fresh);
                errors = ErrorModel.Create(_fixes).ToList();
            }

            var groups = CookieGroups(errors);
            // Both bound lists are replaced on the dispatcher because the scan above may finish on
            // a pool thread.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Errors = errors;
                TrackingCookiesErrors = groups;
            });

            // A fix reporting zero files still counts as one: fixes with 4, 0 and 2 files give 4 +
            // 1 + 2 = 7.
            return fresh.Sum(f => (int)Math.Max(1, f.nFilesNumber));
        }

        /// <summary>
        /// Puts the results of an engine into the list the cleaning runs on.
        /// </summary>
        private void AddFixes(IEnumerable<IFix> fixes)
        {
            if (fixes == null) return;

            // Materialized once so the same items are added whether the add runs now or later
            // through the scope.
            var items = fixes.ToList();
            var scope = ScanWatchdog.Current;
            // Outside a watchdog category the results go straight into the list; inside one they
            // are handed to the scope's Commit instead of added here.
            if (scope == null)
            {
                lock (_fixes) _fixes.AddRange(items);
                return;
            }
            scope.Commit(() =>
            {
                lock (_fixes) _fixes.AddRange(items);
            });
        }

        /// <summary>
        /// Key of the engine most recently started by RunCategoryCore; emptied at the start of each
        /// scan.
        /// </summary>
        public string EngineCategory { get { return _engineCategory; } }

        public bool SoftwareStillChecking
        {
            get { return _softwareStillChecking; }
            set
            {
                // Notifies on every set, even when the value did not change.
                _softwareStillChecking = value;
                RaisePropertyChanged("SoftwareStillChecking");
            }
        }

        /// <summary>
        /// One check at a time, shared by every scan.
        ///
        /// A retried scan joins the check that is running instead of starting its own.
        /// Each scan waits through its own cancellation token, so a scan that has let go of
        /// the check moves on without waiting for the other one.
        /// </summary>
        private async Task<SoftwareUpdateScanResult> SharedSoftwareCheck(CancellationToken token)
        {
            Task<SoftwareUpdateScanResult> run;
            // The check-and-start is done under _softwareGate so two scans arriving together
            // cannot both start a check.
            lock (_softwareGate)
            {
                if (_softwareInFlight != null && !_softwareInFlight.IsCompleted)
                {
                    run = _softwareInFlight;
                    _logger.Info("[scan] software check from the last scan is still running: using it");
                }
                else
                {
                    // A new check carries the token of the scan that started it, so cancelling
                    // that scan can cancel a check another scan has joined.
                    run = _softwareInFlight = _softwareUpdater.ScanAsync(token);
                }
            }

            // gone completes when this scan's token is cancelled, letting the scan stop waiting
            // without cancelling the shared check itself.
            var gone = new TaskCompletionSource<bool>();
            using (token.Register(() => gone.TrySetResult(true)))
            {
                // If the cancellation wins the race, this scan leaves with
                // OperationCanceledException while the check keeps running for anyone else waiting
                // on it.
                if (await Task.WhenAny(run, gone.Task) != run)
                {
                    throw new OperationCanceledException(token);
                }
            }

            // Reached when the shared check ended cancelled by another scan's token; this scan's
            // own token is still live, so it starts a fresh check under its own token.
            if (run.IsCanceled && !token.IsCancellationRequested)
            {
                // The check was called off, but not by this scan: start a new one.
                // Re-reading _softwareInFlight would hand back the same cancelled check.
                lock (_softwareGate)
                {
                    run = _softwareInFlight = _softwareUpdater.ScanAsync(token);
                }
            }
            // Returns the result, or rethrows the check's own failure or cancellation.
            return await run;
        }

        /// <summary>
        /// A missing result, or a cancellation the user did not ask for, is reported
        /// as a failed check.
        /// </summary>
        private static SoftwareUpdateScanResult FixSoftwareReason(
            SoftwareUpdateScanResult r, bool done, CancellationToken userCancel)
        {
            // Cases: no result, with the user cancelling, gives WasCancelled; no result otherwise
            // gives Failed; a WasCancelled result the user did not ask for becomes Failed, keeping
            // its Via; anything else passes through unchanged.
            if (!done || r == null)
            {
                return SoftwareUpdateScanResult.NotChecked(userCancel.IsCancellationRequested
                    ? SoftwareScanReason.WasCancelled
                    : SoftwareScanReason.Failed, "none");
            }
            if (r.Reason == SoftwareScanReason.WasCancelled &&
                !userCancel.IsCancellationRequested)
            {
                return SoftwareUpdateScanResult.NotChecked(SoftwareScanReason.Failed, r.Via);
            }
            return r;
        }

        /// <summary>
        /// Publishes the result of a software check.
        /// </summary>
        private void ApplySoftwareResult(SoftwareUpdateScanResult r)
        {
            try
            {
                // With a null result the core step throws at r.State; the throw is caught and
                // logged like any other failure.
                ApplySoftwareResultCore(r);
            }
            catch (Exception x)
            {
                // A failed update of the panel must not end the scan.
                _logger?.Error("[SoftwareUpdater] applying the result failed", x);
            }
            finally
            {
                // The same result is announced again; a new one is set.
                if (r != null && ReferenceEquals(_softwareUpdateScan, r))
                {
                    RaisePropertyChanged(nameof(SoftwareUpdateScan));
                }
                else
                {
                    SoftwareUpdateScan = r;
                }
            }
        }

        private void ApplySoftwareResultCore(SoftwareUpdateScanResult r)
        {
            // Takes off the previous result's count before adding the new one, so a repeated
            // result is not counted twice: total 10 with 3 old updates and 5 new ones gives 10 - 3
            // + 5 = 12.
            TotalErrorsFound -= AvailableUpdates;
            // Any state other than Updated publishes an empty list, which clears the update count.
            var pending = r.State == SoftwareScanState.Updated ? r.Updates : new List<SoftwareUpdate>();
            AvailableUpdates = pending.Count;
            TotalErrorsFound += AvailableUpdates;

            // Update rows are shown with ShouldFix false, so they are listed but not selected for
            // fixing by default.
            var availableUpdates = new ErrorGroup
            {
                Category = $"Available Updates",
                ShouldFix = false,
                Items = new ObservableCollection<IErrorItem>(pending.Select(g =>
                    new UpdateItem
                    {
                        Category = "Software Updater",
                        Issue = $"{g.Name} - Installed version: {g.Version}, Available version: {g.AvailableVersion}",
                        Description = $"{g.Id}".Trim(),
                        RootCategory = "Software Update",
                        ShouldFix = false,
                        Update = g
                    })
                )
            };

            // Replaced with a new single-group collection instead of being edited in place, so the
            // binding sees the whole change at once.
            SoftwareUpdaterErrors = new ObservableCollection<ErrorGroup> { availableUpdates };
        }

        /// <summary>
        /// Runs an action on the dispatcher, or right here when there is no dispatcher
        /// or this is its thread. A failing action is logged, never thrown.
        /// </summary>
        private static void RunOnUi(Action a)
        {
            // With no application or dispatcher the action runs on the calling thread.
            var d = Application.Current?.Dispatcher;
            Action guarded = () =>
            {
                try
                {
                    a();
                }
                catch (Exception x)
                {
                    try
                    {
                        // A fresh logger is created because the method is static; if logging
                        // itself throws, that is swallowed too.
                        new LoggerNLog().Error("[scan] UI update failed", x);
                    }
                    catch
                    {
                    }
                }
            };
            // On the UI thread the action runs at once; from any other thread it is queued with
            // BeginInvoke and the caller does not wait for it.
            if (d == null || d.CheckAccess())
            {
                guarded();
                return;
            }
            d.BeginInvoke(guarded);
        }

        /// <summary>
        /// Runs one engine under a watchdog category and records how long it took
        /// and how much it found.
        /// </summary>
        private async Task<bool> RunCategoryCore(string key, CancellationToken userCancel,
            Func<CategoryScope, Task> body, ScanLimit limit)
        {
            // A scan already cancelled never starts the engine, marks nothing running or done and
            // records no timing.
            if (userCancel.IsCancellationRequested) return false;
            _engineCategory = key;
            EngineRunning[key] = true;
            var clock = Stopwatch.StartNew();
            // Baseline taken before the engine starts, so the count recorded later is what this
            // engine added.
            var before = LiveCountFor(key);
            try
            {
                // A failure in the timing bookkeeping is ignored so it cannot stop the engine from
                // running.
                ScanTiming.Started(key);
            }
            catch
            {
            }
            using (var scope = ScanWatchdog.Category(key, userCancel, limit))
            {
                try
                {
                    // The engine's task is awaited through the scope, which is where the
                    // category's time limit and cancellation take effect.
                    await scope.Await(body(scope));
                    return true;
                }
                catch (OperationCanceledException) when (scope.HitHardLimit && !userCancel.IsCancellationRequested)
                {
                    _logger?.Error($"[scan] {key} passed its hard time limit ({scope.Limit}): skipped, the scan goes on");
                    return false;
                }
                catch (Exception x) when (!(x is OperationCanceledException) && !userCancel.IsCancellationRequested)
                {
                    // One engine gone wrong must not take the scan with it: the other
                    // categories still run.
                    _logger?.Error($"[scan] {key} failed", x);
                    scope.Failed(x.GetType().Name);
                    return false;
                }
                finally
                {
                    var took = clock.Elapsed;
                    // Runs on every exit path. The junk engine also scans cookies, so finishing
                    // junk marks cookies done as well.
                    EngineDone[key] = true;
                    if (key == "junk") EngineDone["cookies"] = true;
                    bool ignore;
                    EngineRunning.TryRemove(key, out ignore);
                    // Defrag and software report their own totals; other keys use the growth since
                    // the baseline, e.g. Live.Registry 0 before and 42 after records 42.
                    var n = key == "defrag" ? RegistryFragments
                        : key == "software" ? _softwareFoundForTiming
                        : Math.Max(0, LiveCountFor(key) - before);
                    string[] also = key == "junk" ? new[] { "cookies" } : null;
                    // Recorded off the scan's thread.
                    Task.Run(() => ScanTiming.Add(key, took, n, also)).Forget("scan timing");
                }
            }
        }

        /// <summary>
        /// The finding count just for this category, so the category keeps
        /// its own stored average.
        /// </summary>
        private int LiveCountFor(string key)
        {
            if (key == "registry") return Live.Registry;
            // Junk includes cookies because the junk engine finds both, matching the extra cookies
            // key it records.
            if (key == "junk") return Live.Junk + Live.Cookies;
            // Other keys fall back to the overall total, so their count can include findings of
            // engines running at the same time.
            return LiveTotal();
        }

        /// <summary>
        /// How many findings the scan has on hand right now, across the
        /// whole list and the Live counters the panels read from.
        /// </summary>
        private int LiveTotal()
        {
            int spyware;
            // Counted under the lock because engines add to _fixes from other threads.
            lock (_fixes) spyware = _fixes.Count(f => f is FileSpywareFix);
            // Spyware has no Live counter of its own.
            return Live.Junk + Live.Cookies + Live.Registry + spyware;
        }

        private bool CanExecuteStartScanning()
        {
            // _ctsScan is set when a scan starts and cleared when it ends, so this blocks a second
            // scan while one is running.
            return null == _ctsScan;
        }

        private async void ExecuteStartScanning()
        {
            // Must run on the UI thread.
            Dispatcher d = Application.Current.Dispatcher;
            // The command can be invoked from a background thread; it then re-queues itself on the
            // dispatcher and returns, so all state below is touched on the UI thread.
            if (!d.CheckAccess())
            {
                d.BeginInvoke(new Action(ExecuteStartScanning));
                return;
            }

            if (!CanExecuteStartScanning())
            {
                return;
            }

            // Set before the first await so a second click during the awaits below is already
            // refused.
            _ctsScan = new CancellationTokenSource();

            // A scheduled scan reads NextScanAiMode, any other scan the saved Scan Type.
            ApplyScanMode();

            Constants.APP_IDLE = false;

            UpdateFlags(2);

            // Each scan gets a new history id, set before the history item below is added.
            _scanHistroyRepository.ScanId = $"Scan_{Guid.NewGuid().ToString()}";

            scanTimeBuffer = DateTime.Now;

            // History writes and cleanup run on a pool thread so the UI stays responsive.
            await Task.Run(() =>
            {
                _scanHistroyRepository.AddScanHistoryItem();
                _scanHistroyRepository.ClearOldData();
            });

            ErrorItems.Clear();
            _fixes.Clear();

            _scanResults.ResetStatistics();

            // Rules are reloaded on every scan so rule changes since the last one are used.
            await Task.Run(() => _rulesEngine.Load());

            IsUninstallerClean = false;
            TotalFileSize = 0.0;
            ErrorCount = 0;
            LiveSpywareErrors = 0;
            FileCount = 0;
            ScanProgress = 0f;
            ScannedKeys = 0;
            ScannedFiles = 0;
            CurrentlyScannedCategory = "";
            _engineCategory = "";
            EngineDone.Clear();
            EngineRunning.Clear();

            CurrentlyScannedItem = "";
            CurrentlyFixedCategory = "";
            FixStatus = "";
            FixProgress = 0.0;

            FixStep = "Cleaning Data";

            FixTitle = "Cleaning and Repairing Your PC";

            SelectedTile = null;

            CurrentlyUpdatingApp = null;

            FixedItems = 0;
            LiveRegistryErrors = 0;
            AvailableUpdates = 0;
            RegistryFragments = 0;
            LiveWindowsFilesErrors = 0;
            LiveWindowsExplorerErrors = 0;
            LiveInternetExplorerErrors = 0;
            LiveChromeErrors = 0;
            LiveFirefoxErrors = 0;
            LiveOperaErrors = 0;
            LiveEdgeErrors = 0;
            FilesTrackingCookies = 0;
            RegistryTrackingCookies = 0;

            TotalObjectsScanned = 0;
            // The last-seen key and file counts go back to zero so the first progress update of
            // this scan adds its whole count to TotalObjectsScanned.
            _lastScannedFiles = 0;
            _lastScannedKeys = 0;
            TotalErrorsFound = 0;
            Live.Reset();

            FileScanProgress = 0.0f;
            RegistryScanProgress = 0.0f;
            SpywareScanProgress = 0.0f;
            AppsScanProgress = 0.0f;
            DefragScanProgress = 0.0f;
            AppUpdatesProgress = 0.0f;
            SetRunning(""); // new scan: no engine has started yet

            // Every result tile starts dimmed at 0.4.
            SoftwareUpdaterOpacity = .4;
            RegistryIssuesOpacity = .4;
            TrackingCookiesOpacity = .4;
            RegistryFragmentsOpacity = .4;
            JunkFilesOpacity = .4;
            SpywareOpacity = .4;

            // The bar's maximum is 100 per enabled part plus a fixed 300. With files and registry
            // enabled, activated, and no apps or spyware: 100 + 100 + 300 = 500.
            ProgressMaxValue = 0;

            if (IsAnyFilesSettingsEnabled())
            {
                ProgressMaxValue += 100;

                if (IsActivated)
                {
                    JunkCleanProgress = 100;
                }
            }

            if (IsAnyAppsScanSettingsEnabled())
            {
                ProgressMaxValue += 100;

                if (IsActivated)
                {
                    JunkCleanProgress = 100;
                }
            }

            OnPropertyChanged(() => ProgressMaxValue);

            if (IsAnyTrackerSettingsEnabled())
            {
                TrackersCleanProgress = 100;
            }
            if (IsAnyRegistrySettingsEnabled())
            {
                RegIssuesCleanProgress = 100;
            }

            if (IsActivated)
            {
                // Registry and spyware only add to the maximum on an activated product.
                if (IsAnyRegistrySettingsEnabled())
                {
                    ProgressMaxValue += 100;
                }

                if (IsAnySpywareScanSettingEnabled())
                {
                    ProgressMaxValue += 100;
                    SpywareCleanProgress = 100;
                }
            }

            ProgressMaxValue += 300;
            OnPropertyChanged(() => ProgressMaxValue);

            IsScanningCompleted = false;
            IsScanningInProgress = true;

            if (IsContextMenuSpywareScan)
            {
                // A context-menu spyware scan overrides the sum with a fixed maximum of 100.
                ProgressMaxValue = 100f;
            }

            _cancelScanningCmd?.RaiseCanExecuteChanged();

            // Most exceptions from the scan leave this async void method and skip the cleanup
            // below; a cancel is absorbed inside ScanAsync.
            await ScanAsync(_ctsScan.Token);

            IsScanningInProgress = false;

            // A missing token source counts as cancelled, so history is marked complete only for a
            // scan that ran to the end.
            if (!(_ctsScan?.IsCancellationRequested ?? true))
            {
                await Task.Run(() => _scanHistroyRepository.CurrentScanSetComplete());

                _homeViewModel.Scan.TextLineOne = "Last scan 0 days ago";
            }

            bool cancelled = (_ctsScan == null) || _ctsScan.IsCancellationRequested;
            // Scan over, whichever way it ended.
            BackgroundWork.StopSupervising();
            // Cleared before RaiseCanExecuteChanged further down, so the start command re-enables.
            _ctsScan = null;

            // An activated auto-scan goes straight into cleaning; otherwise a background scan ends
            // with a notification that reports the error total.
            if (IsActivated && IsAutoScan && !cancelled)
            {
                StartCleaningCommand.Execute(null);
            }
            else if (BackgroundScanMode.IsActive && !cancelled)
            {
                // A scheduled scan acts while the user is away, so close it with a
                // notification instead of holding a result window open until they return.
                int errors = TotalErrorsFound;
                BackgroundScanMode.ShowResultNotification(
                    WithOpenBrowsersNote(BackgroundScanMode.BuildMessage(0, 0, 0, false, errors), null), false, true);
            }

            if (!cancelled)
            {
                // Only finished scans are counted in the statistics.
                _statisticsEngine.IncrementScansCount();
            }

            // Resolved through the container each time, and the settings screen is told to refresh
            // its scan statistics.
            var shellWindow = ServiceLocator.Current.GetInstance<IContainer>().Resolve<ISettingsViewModel>();
            shellWindow.RefreshScanStatsCmd.Execute(null);

            _startScanningCmd.RaiseCanExecuteChanged();

            IsScanningCompleted = true;
            Constants.APP_IDLE = true;
        }

        private bool CanGoBackToScanView()
        {
            return IsFixingCompleted;
        }

        /// <summary>
        /// One-shot AI/Manual choice for the scan that is about to start, set for a
        /// scheduled scan; null means the scan follows the global Scan Type setting.
        /// Cleared the moment a scan starts, so a manual scan afterwards is not taken
        /// for a scheduled one.
        /// </summary>
        public bool? NextScanAiMode { get; set; }

        private bool SpySel(SpywareOptionInfoViewModel o)
        {
            // In AI mode the user's ticks are ignored: every option that is not a drive option
            // counts as selected.
            if (_aiThisScan)
                return !o.IsDriveOption; // AI Mode: everything but the drive options
            return o.IsSelected;
        }

        /// <summary>
        /// Decide this scan's mode and put the settings it needs in place.
        /// The scan mode reads its selection from the settings at scan time, so it has
        /// to be applied, and not just decided, before the scan starts.
        /// </summary>
        private void ApplyScanMode()
        {
            // A one-shot value wins; otherwise AI mode applies unless the saved registry value
            // asks for manual. Null with that value true gives manual, and false gives manual
            // whatever the registry says.
            _aiThisScan = NextScanAiMode ?? !Services.Utils.RegistryUtils.GetRegistrySettingValue(ScheduledUsesManualKey, false);
            // One-shot: must not be taken for the next scan too.
            NextScanAiMode = null;
            // Outside a background scan the file hash cache is cleared.
            if (!BackgroundScanMode.IsActive)
            {
                // Any error while clearing the hash cache is ignored so it cannot stop the scan
                // from starting.
                try { FileHashes.ClearCache(); } catch { }
            }
            if (_aiThisScan)
            {
                // AI mode writes the recommended set into ScanSettings; manual mode reloads the
                // saved selection, undoing any earlier recommended set.
                ScannerSettings.ApplyRecommended(ScanSettings);
            }
            else
            {
                ScanSettings.Load();
            }
            _logger?.Info($"[scan] {(_aiThisScan ? "AI Mode (recommended set)" : "Manual (saved selection)")}");
        }

        /// <summary>
        /// Runs the registry, file and software checks of one scan.
        /// </summary>
        private Task ScanAsync(CancellationToken scanCancellationToken)
        {
            // The whole scan runs on a pool thread, so the awaits inside do not come back to the
            // UI thread.
            return Task.Run(async () =>
            {
                // The software check runs beside the file and registry scans; its
                // result is published as soon as it comes.
                var softwareTask = Task.Run(async () =>
                {
                    // The software check runs beside the two engines, and its result is published
                    // as soon as it returns, not after the others finish.
                    if (scanCancellationToken.IsCancellationRequested) return;
                    try
                    {
                        ApplySoftwareResult(await SharedSoftwareCheck(scanCancellationToken));
                    }
                    catch (Exception x) when (!(x is OperationCanceledException))
                    {
                        _logger?.Error("[SoftwareUpdater] check failed", x);
                        ApplySoftwareResult(FixSoftwareReason(null, false, scanCancellationToken));
                    }
                });

                // Results the service announces on its own are published as well.
                EventHandler<SoftwareUpdateScanResultEventArgs> solved = (sender, r) => ApplySoftwareResult(r.Result);
                // Subscribed for the length of this scan only; the finally block removes it so
                // later results do not reach a finished scan.
                _softwareUpdater.ScanResult += solved;

                // Registry and junk start at once and run at the same time, so everything they
                // share goes through locks or the UI helpers.
                var registryScanTask = RunCategory("registry", scanCancellationToken,
                    s => ScanRegistryAsync(s.Token));

                var fileScanTask = RunCategory("junk", scanCancellationToken,
                    s => ScanFilesAsync(s.Token));

                try
                {
                    // Already cancelled: the tasks are not awaited and the method returns at once.
                    if (!scanCancellationToken.IsCancellationRequested)
                    {
                        await Task.WhenAll(registryScanTask, fileScanTask, softwareTask);
                    }
                }
                catch (OperationCanceledException)
                {
                }
                finally
                {
                    _softwareUpdater.ScanResult -= solved;
                }
            });
        }

        /// <summary>
        /// Applies the updates of a source at most as often as the throttle lets,
        /// and returns an action that applies the last one.
        /// </summary>
        private static Action SubscribeThrottled<T>(IObservable<T> source, Action<T> apply) where T : class
        {
            var throttle = new UiUpdateThrottle();
            // Each update replaces latest, but apply runs only when the throttle allows, so bursts
            // of updates are thinned out.
            T latest = null;
            var gate = new object();
            source.Subscribe(Observer.Create<T>(status =>
            {
                lock (gate)
                {
                    latest = status;
                    if (throttle.Ready())
                    {
                        apply(status);
                    }
                }
            }));
            // The returned flush applies the newest status, so the last state shows even if the
            // final update was throttled away; it does nothing if no update arrived.
            return () =>
            {
                lock (gate)
                {
                    if (null != latest)
                    {
                        apply(latest);
                    }
                }
            };
        }

        private async Task ScanRegistryAsync(CancellationToken scanCancellationToken)
        {
            if (scanCancellationToken.IsCancellationRequested)
            {
                return;
            }

            using (var registryScanner = _registryScannerFactory())
            {
                // The scanner is observed as three separate status streams, each with its own
                // throttle and flush.
                Action flushKeyStatus = SubscribeThrottled<RegistryScanProgressStatus>(registryScanner, status =>
                {
                    CurrentlyScannedItem = status.CurrentKey;
                    ScannedKeys = status.ScannedKeys;
                    // Adds only the growth since the last update: ScannedKeys moving from 1200 to
                    // 1500 adds 300.
                    TotalObjectsScanned += status.ScannedKeys - _lastScannedKeys;
                    _lastScannedKeys = status.ScannedKeys;
                    ErrorCount = status.ErrorsCount;
                    CurrentlyScannedCategory = status.CurrentlyScannedCategory;
                });

                Action flushProgress = SubscribeThrottled<ProgressBarScanProgress>(registryScanner, status =>
                {
                    ScanProgress = status.ScanProgress;
                    RegistryScanProgress = status.ScanProgress;
                });

                Action flushLiveStats = SubscribeThrottled<LiveStatisticsScanProgressStatus>(registryScanner, status =>
                {
                    LiveRegistryErrors = status.LiveRegistryErrors;
                    RegistryTrackingCookies = status.LiveTrackingCookiesErrors;
                });

                SubscribeToErrorSource(registryScanner);

                // Findings go into _fixes through AddFixes, and inside a watchdog category they
                // are handed to the scope.
                AddFixes(await registryScanner.Scan(ScanSettings, _rulesEngine.GetActiveRegistryRules(), scanCancellationToken));

                ScanSettings.progressStatus.liveStatistics?.saveLiveDetectedErrors();

                // Flushed after the scan returns and before the scanner is disposed, so the panels
                // end on the final counts.
                flushKeyStatus();
                flushProgress();
                flushLiveStats();
            }
        }

        /// <summary>
        /// Are any registry settings enabled
        /// </summary>
        /// <returns></returns>
        private bool IsAnyRegistrySettingsEnabled()
        {
            // Reads every public bool property of RegistryErrors by reflection, so a new bool
            // setting is counted without changing this code.
            foreach (var property in ScanSettings.RegistryErrors.GetType().GetProperties()
                .Where(p => p.PropertyType == typeof(bool)))
            {
                if ((bool) property.GetValue(ScanSettings.RegistryErrors))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Get string of enabled registry settings
        /// </summary>
        /// <returns></returns>
        private string EnabledRegistrySettings()
        {
            string ret = "";
            foreach (var property in ScanSettings.RegistryErrors.GetType().GetProperties()
                .Where(p => p.PropertyType == typeof(bool)))
            {
                // Names are joined with a semicolon after each one, e.g. "A;B;"; with nothing
                // enabled the result is empty.
                if ((bool) property.GetValue(ScanSettings.RegistryErrors))
                    ret += (property.Name + ";");
            }
            return ret;
        }
    }
}
