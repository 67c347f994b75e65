/*
 * Builds the screen shown when a scan finishes and the software-updates panel, and runs the
 * background helpers that fill lists and trust ratings. BuildComplete reads the current scan and
 * its tally, then uses up the pending stealer, restart and fix-note state so each scan reports it
 * once. The software-updates panel is built once per SoftwareUpdateScan object and cached in
 * _swupd and _swupdFor, and every row change is mirrored into the results page's software row by
 * SyncSoftwareResultRow. Updates run on a pool task one row at a time: rows whose program is
 * running are flagged for closing, and the others go to UpdateOne, which posts its texts back
 * through Run. RunLow threads, RateLater and ThenSwap let screens show quick data first and
 * replace it later, and ThenSwap drops its result once _navGen shows that navigation has moved on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Prism.Commands;
using Prism.Mvvm;
using Services;
using Services.Antispyware;
using Services.Interfaces;
using Services.Interfaces.SoftwareUpdater;
using Services.Localization;
using Services.Models;
using Services.QuickCheck;
using Services.SoftwareUpdater;
using Services.TrustRating;
using Services.Usage;
using FennoLin.ViewModels.NewUi.Screens;
using Services.Utils;

namespace FennoLin.ViewModels.NewUi.Live
{
    /// <summary>
    /// The live brain of the new UI: it runs the real scan / clean / quick-check and the card actions,
    /// and supplies <see cref="ScreenHolder"/> screens for the <see cref="Shell.HostViewModel"/> to show.
    /// </summary>
    public partial class NewUiController : BindableBase
    {
        /// <summary>
        /// Returns Frame unchanged when there is no scan. Otherwise it also has side effects: it
        /// clears _fixNotes and _needsRestart, may clear _stealersRemoved, and replaces
        /// AdminDeclined, so a second build for the same scan loses the restart line and the
        /// account redirect.
        /// </summary>
        private object BuildComplete()
        {
            if (_scan == null) return Frame;
            // A null tally counts as zero bytes, so Recovered stays null and the title uses the
            // nothing-removed text.
            long freed = _tally?.Bytes(null) ?? 0;
            var vm = new CompleteViewModel
            {
                Title = _tally == null || _tally.Nothing ? Loc.T("Scan.Complete.NothingRemoved") : Loc.T("Scan.Complete.Done"),
                NothingRemoved = _tally == null || _tally.Nothing,
                Recovered = freed > 0 ? Loc.F("Scan.Complete.Freed", FormatBytes(freed)) : null,
                RemovedLines = RemovedSummary(_tally),
                SkippedLines = SkippedSummary(_tally),
                SeeRemovedCommand = new DelegateCommand(() => Go("removed", true, false))
            };
            // The admin button appears only when at least one skipped item needed admin rights and
            // the process isn't already elevated; skips for other reasons don't show it.
            vm.ShowCleanAsAdmin = _tally != null && _tally.SkippedLines.Any(s => s.Reason == CleanSkipReason.NeedsAdmin) && !IsAdminNow();
            vm.CleanAsAdminCommand = new DelegateCommand(() => AdminOrRestart(null, "rescan", "Clean again as administrator"));
            vm.ShowCarlsNote = !IsPro && !ActivityLog.CarlsNoteDone();
            vm.IsFirstScanOffer = !IsPro && _scan.IsFirstScanOffer;
            // A failing close command on the scan is swallowed so the move to home still happens.
            vm.CloseCommand = new DelegateCommand(() => { try { _scan.CloseCompleteScreenCommand.Execute(null); } catch (Exception) { } Go("home", true, true); });
            // There is no upsell line for Pro users or when the quickcheck flag is off.
            vm.UpsellLine = IsPro || !FeatureFlags.IsOn("quickcheck") ? null : ScanLocations.UpsellLine(SafeMorePlaces());
            vm.UpgradeCommand = new DelegateCommand(OpenScanResultsPage);
            vm.BrowsersSkippedLine = BrowsersSkippedLine();
            // Captured now, so the read command runs this scan's command even if _scan is replaced
            // later.
            var readNote = _scan.ReadCarlsNoteCommand;
            // The note is marked done before the command runs, so a failing command is only logged
            // and the note still won't come back.
            vm.ReadNoteCommand = new DelegateCommand(() => { ActivityLog.MarkCarlsNoteDone(); try { readNote?.Execute(null); } catch (Exception e) { Log("[note] read", e); } });
            vm.DismissNoteCommand = new DelegateCommand(() => { ActivityLog.MarkCarlsNoteDone(); vm.ShowCarlsNote = false; });
            // Only the first completion screen built is counted; later rebuilds don't report
            // again.
            if (!_noteCounted) { _noteCounted = true; UsageStats.ScanCompleteNoteShown(vm.ShowCarlsNote, vm.IsFirstScanOffer); }
            if (FeatureFlags.IsOn("reviewask") && ActivityLog.ShouldAskForReview())
            {
                vm.ShowReviewAsk = true;
                vm.ReviewCommand = new DelegateCommand(() => { ActivityLog.MarkReviewDone(); vm.ShowReviewAsk = false; OpenUrl(ActivityLog.ReviewUrl); });
                vm.DismissReviewCommand = new DelegateCommand(() => { ActivityLog.MarkReviewDone(); vm.ShowReviewAsk = false; });
            }
            // With the flag on, only the first removed name goes into the account text and the
            // whole list is cleared; with the flag off the names stay for a later build.
            if (_stealersRemoved.Count > 0 && FeatureFlags.IsOn("accountprotection"))
            {
                var what = Loc.F("Scan.Clean.StealerRemoved", Loc.MonthDay(DateTime.Now), _stealersRemoved[0]);
                _stealersRemoved.Clear();
                // Posting at ApplicationIdle lets this screen be returned and shown before the
                // move to the account screen; without _ui the move happens at once, before this
                // screen is returned.
                if (_ui != null) _ui.BeginInvoke(new Action(() => Go("account:" + what)), DispatcherPriority.ApplicationIdle);
                else Go("account:" + what);
            }
            if (_needsRestart) vm.RestartLine = Loc.T("Scan.Clean.Restart");
            // Each build replaces the handler, so a later decline changes the restart line of this
            // screen only.
            AdminDeclined = () => Run(() => vm.RestartLine = Loc.T("Scan.Complete.AdminDeclined"));
            foreach (var note in _fixNotes) Log("[clean] note: " + note);
            // Reset after use so the next scan's completion screen starts without a restart line
            // or old notes.
            _needsRestart = false;
            _fixNotes.Clear();
            RefreshHome();
            return vm;
        }

        /// <summary>
        /// The Software updates row's own texts, depending on the row's state and on how the software
        /// update scan went. A row state this doesn't handle leaves the texts as they are.
        /// </summary>
        private void SoftwareRowTexts(Services.Utils.ResultRowState state, ref string desc, ref string items)
        {
            var software = _scan?.SoftwareUpdateScan;
            // For NotOffer the text depends only on whether the software scan ended as Checked; a
            // missing scan takes the Separate text.
            if (state == Services.Utils.ResultRowState.NotOffer)
            {
                desc = software != null && software.State != SoftwareScanState.Checked ? Loc.T("Scan.Results.Software.OthersOnly")
                                                                                        : Loc.T("Scan.Results.Software.Separate");
                return;
            }
            // Past NotOffer, only a NotFound row with a scan changes texts. Timeout is tested
            // before State, so it wins even when the state is Failed.
            if (state != Services.Utils.ResultRowState.NotFound || software == null) return;
            if (software.Reason == SoftwareScanReason.Timeout)
            {
                // It ran out of time before it could say what's wrong.
                desc = Loc.T("Scan.Results.Software.StillChecking");
                items = null;
            }
            else if (software.State == SoftwareScanState.Failed)
            {
                // It couldn't check at all: don't say there's nothing to update.
                desc = Loc.F("Scan.Results.Software.NotAvailable", software.ReasonText);
                items = Loc.T("Scan.Results.NotAvailable");
            }
            else if (software.State == SoftwareScanState.Found)
            {
                // It checked but a source was down, so the list may not be complete.
                desc = Loc.F("Scan.Results.Software.NotChecked", software.ReasonText);
            }
        }

        // ---- Software Updates ----

        private object BuildSoftwareUpdates()
        {
            // With no scan the panel shows sample data, wired with the same commands as the real
            // one.
            if (_scan == null) { var sample = SoftwareUpdatesViewModel.Sample(); WireSoftwareUpdates(sample); return sample; }
            // The panel is reachable only once the results page has been shown; until then the
            // results page is built instead.
            if (_scan.SoftwareUpdateScan == null || !_resultsShown) return BuildResults();
            return EnsureSoftwareUpdates();
        }

        /// <summary>
        /// The panel for the current scan, made once and then shared with the other page so both show
        /// the same selection; a new scan gets a new panel. Null when there is no software update scan.
        /// </summary>
        private SoftwareUpdatesViewModel EnsureSoftwareUpdates()
        {
            var data = _scan?.SoftwareUpdateScan;
            if (data == null) return null;
            // Reference equality ties the cache to the exact scan object, so a new scan always
            // gets a new panel, even if its data looks the same.
            if (_swupd != null && ReferenceEquals(_swupdFor, data)) return _swupd;
            var vm = SoftwareUpdatesViewModel.From(data, CatName("software"), DateTime.UtcNow);
            // Wired before caching, so the shared panel always has its commands.
            WireSoftwareUpdates(vm);
            _swupd = vm;
            _swupdFor = data;
            return vm;
        }

        /// <summary>
        /// The rows the Software updates panel of the current scan has ticked and can still update.
        /// Empty when there is no panel for the current scan.
        /// </summary>
        private List<SoftwareUpdateRow> SoftwareTickedRows()
        {
            // A panel left from an earlier scan is ignored, so its ticks can't reach the current
            // results page.
            if (_swupd != null && ReferenceEquals(_swupdFor, _scan?.SoftwareUpdateScan))
                return _swupd.Rows.Where(r => r.IsChecked && r.CanUpdate && !r.IsDone).ToList();
            return new List<SoftwareUpdateRow>();
        }

        /// <summary>
        /// Keeps the Software updates result row aligned with what its panel has ticked, so the two
        /// pages can't show different selections.
        /// </summary>
        private void SyncSoftwareResultRow()
        {
            // Only the software category that can be selected on its own is kept in step; any
            // other category is left alone.
            var r = _results?.Categories.FirstOrDefault(x => (string)x.Data == "software" && x.SelectableSeparate);
            if (r == null) return;
            var ticked = SoftwareTickedRows().Count > 0;
            // When the tick must change, _syncingSoftwareRow is set only while it is assigned, and
            // the finally clears it even if the setter throws. When the tick already matches,
            // UpdateSelected runs directly so the results selection still refreshes.
            if (r.IsChecked != ticked)
            {
                _syncingSoftwareRow = true;
                try { r.IsChecked = ticked; }
                finally { _syncingSoftwareRow = false; }
            }
            else UpdateSelected(_results);
        }

        private void WireSoftwareUpdates(SoftwareUpdatesViewModel vm)
        {
            // Any property change on a row, not just its tick, refreshes the selection and the
            // results row, so status texts written during an update run also resync it.
            foreach (var r in vm.Rows) r.PropertyChanged += (_, __) => { vm.RefreshSelected(); SyncSoftwareResultRow(); };
            vm.SelectAllDone = () => { UpdateSelected(_results); SyncSoftwareResultRow(); };
            vm.AutoUpdate = Services.SoftwareUpdater.AutoUpdatePrograms.IsOn;
            // Turning the switch writes the stored setting first and then shows a note with the
            // matching text.
            vm.AutoUpdateChanged = on => { Services.SoftwareUpdater.AutoUpdatePrograms.IsOn = on; Note(Loc.T(on ? "Scan.SwUpd.AutoUpdated" : "Scan.SwUpd.AutoUpdate")); };
            vm.RefreshSelected();
            vm.BackCommand = new DelegateCommand(() =>
            {
                // The panel is sized for its own page: once this page is gone, so is its room, and every
                // result row put back is what lets that page show itself.
                vm.SizeForYourSelection = null;
                _results?.Size(false, false);
                // With no results, _resultsShown goes false and BuildSoftwareUpdates sends the
                // user to the results page again.
                _resultsShown = _scan?.HasResults == true;
                _results?.LoadPage();
                // Synced after LoadPage, so the reloaded page shows the panel's ticks.
                SyncSoftwareResultRow();
                Go("results");
            });
            // StartUpdates filters again, so rows that can't update or are already done are
            // dropped there; Update all takes every row not ignored, ticked or not.
            vm.UpdateSelectedCommand = new DelegateCommand(() => StartUpdates(vm, vm.Rows.Where(r => r.IsChecked).ToList()));
            vm.UpdateAllCommand = new DelegateCommand(() => StartUpdates(vm, vm.Rows.Where(r => !r.IsIgnored).ToList()));
            vm.CloseAndUpdateCommand = new DelegateCommand<SoftwareUpdateRow>(r => CloseAndUpdate(vm, r));
            vm.SkipCommand = new DelegateCommand<SoftwareUpdateRow>(r => SkipUpdate(vm, r));
            vm.OpenDownloadCommand = new DelegateCommand<SoftwareUpdateRow>(r => { if (!string.IsNullOrEmpty(r?.DownloadUrl)) OpenUrl(r.DownloadUrl); });
            // The flag is written on the row's data and also recorded under the program name in
            // IgnoredSoftwareUpdates; StopIgnoring undoes both.
            vm.IgnoreCommand = new DelegateCommand<SoftwareUpdateRow>(r => { if (r == null) return; r.Data.IsIgnored = true; Services.SoftwareUpdater.IgnoredSoftwareUpdates.Set(r.Data.Name, true); vm.RefreshSelected(); });
            vm.StopIgnoringCommand = new DelegateCommand<SoftwareUpdateRow>(r => { if (r == null) return; r.Data.IsIgnored = false; Services.SoftwareUpdater.IgnoredSoftwareUpdates.Set(r.Data.Name, false); vm.RefreshSelected(); });
            vm.SelfUpdateCommand = new DelegateCommand<SoftwareUpdateRow>(r => { if (!string.IsNullOrEmpty(r?.DownloadUrl)) OpenUrl(r.DownloadUrl); });
            // A failure to open the Windows Update settings page is swallowed.
            vm.OpenWindowsUpdateCommand = new DelegateCommand(() => { try { System.Diagnostics.Process.Start("ms-settings:windowsupdate"); } catch (Exception) { } });
        }

        private void StartUpdates(SoftwareUpdatesViewModel vm, List<SoftwareUpdateRow> rows)
        {
            // IsBusy stops a second run from starting; it is cleared only in the continuation at
            // the end.
            if (vm.IsBusy) return;
            // A row must be updatable and not done. For example, with three rows where one is
            // already done, two are updated.
            rows = rows.Where(r => r.CanUpdate && !r.IsDone).ToList();
            if (rows.Count == 0) return;
            var svc = Get<ISoftwareUpdaterService>();
            // With no updater service nothing happens and the rows keep their old texts.
            if (svc == null) return;
            vm.IsBusy = true;
            // Every row is set to waiting before the task starts, which clears an earlier close
            // prompt, message or download link.
            foreach (var r in rows) { r.NeedsClose = false; r.Message = null; r.DownloadUrl = null; r.Result = Loc.T("Scan.SwUpd.Status.Waiting"); r.ResultKind = "busy"; }
            Task.Run(() =>
            {
                IProgramProcesses os = null;
                // If the process list can't be made, os stays null, RunningFor returns empty and
                // every row goes straight to its update.
                try { os = NewProgramProcesses(); } catch (Exception e) { Log("[swupd] processes", e); }
                foreach (var r in rows)
                {
                    // A failing row is logged and the loop goes on with the rest.
                    try
                    {
                        // A row whose program is running is marked as needing a close and skipped,
                        // so the rest still update; CloseAndUpdateCommand takes it from there.
                        if (RunningFor(os, r.Data).Count > 0)
                        {
                            Run(() => { r.NeedsClose = true; r.Message = Loc.F("Scan.SwUpd.CloseFirst", r.Name); r.Result = Loc.T("Scan.SwUpd.Status.CloseFirst"); r.ResultKind = "warn"; });
                            continue;
                        }
                        UpdateOne(svc, r);
                    }
                    catch (Exception e) { Log("[swupd] " + r.Name, e); }
                }
            }).ContinueWith(_ => Run(() => { vm.IsBusy = false; vm.RefreshSelected(); }));
        }

        /// <summary>The ids of the named program's own running processes — the ones that would stop its upgrade from replacing its files.</summary>
        private List<int> RunningFor(IProgramProcesses os, Services.Models.SoftwareUpdate u)
        {
            // Null inputs and any failure give an empty list, which callers treat as nothing
            // running.
            if (os == null || u == null) return new List<int>();
            try { return Services.SoftwareUpdater.RunningPrograms.Find(u, os.List(), Services.SoftwareUpdater.RunningPrograms.InstallLocationOf(u.Name)).Select(p => p.Pid).ToList(); }
            catch (Exception e) { Log("[swupd] running check", e); return new List<int>(); }
        }

        private void CloseAndUpdate(SoftwareUpdatesViewModel vm, SoftwareUpdateRow r)
        {
            var svc = Get<ISoftwareUpdaterService>();
            if (svc == null) return;
            vm.IsBusy = true;
            r.NeedsClose = false;
            r.Result = Loc.T("Scan.SwUpd.Status.Updating"); r.ResultKind = "busy";
            Task.Run(() =>
            {
                try
                {
                    var os = NewProgramProcesses();
                    // A graceful close comes first; alive holds the ids that are still running
                    // afterwards.
                    var alive = Services.SoftwareUpdater.RunningPrograms.CloseGracefully(os, RunningFor(os, r.Data));
                    if (alive.Count > 0)
                    {
                        var force = false;
                        // Invoke blocks this pool thread until the dialog is answered. With no
                        // _ui, force stays false and the program counts as still open.
                        _ui?.Invoke(new Action(() => force = Confirm(Loc.F("Scan.SwUpd.ForceClose", r.Name), "DraleRel")));
                        if (force) alive = Services.SoftwareUpdater.RunningPrograms.ForceClose(os, alive);
                    }
                    // Whatever is still alive after the optional force close puts the row back to
                    // needing a close, and no update is tried.
                    if (alive.Count > 0)
                    {
                        Run(() => { r.NeedsClose = true; r.Message = Loc.F("Scan.SwUpd.StillOpen", r.Name); r.Result = Loc.T("Scan.SwUpd.Status.CloseFirst"); r.ResultKind = "warn"; });
                        return;
                    }
                    UpdateOne(svc, r);
                }
                catch (Exception e) { Log("[swupd] close " + r.Name, e); }
            }).ContinueWith(_ => Run(() => { vm.IsBusy = false; vm.RefreshSelected(); }));
        }

        /// <summary>
        /// Runs on a background thread and waits on the updater's task; row texts change only
        /// through Run.
        /// </summary>
        private void UpdateOne(ISoftwareUpdaterService svc, SoftwareUpdateRow r)
        {
            Run(() => { r.Message = null; r.Result = Loc.T("Scan.SwUpd.Status.Updating"); r.ResultKind = "busy"; });
            SoftwareUpdateResult res;
            // A thrown error becomes a Failed result with a fixed exit code, so the row takes the
            // failure branch below.
            try { res = svc.UpdateAppAsync(r.Data).Result; } catch (Exception e) { Log("[swupd] update " + r.Name, e); res = new SoftwareUpdateResult { Status = SoftwareUpdateStatus.Failed, ExitCode = -1978335231 }; }
            Run(() =>
            {
                // Counted as updated when the updater confirmed it, or when it succeeded and the installed
                // version wasn't checked. A success whose version check disagrees or couldn't confirm it is
                // shown as a warning, not as done.
                if (res.Confirmed || (res.Succeeded && res.Verification == UpdateVerification.Unattempted))
                {
                    // Unticking a done row means StartUpdates and SoftwareTickedRows skip it from
                    // now on.
                    r.IsDone = true; r.IsChecked = false;
                    r.Result = Loc.T(res.Status == SoftwareUpdateStatus.RestartRequired ? "Scan.SwUpd.Status.Restart" : "Scan.SwUpd.Status.Updated");
                    r.ResultKind = "ok";
                    // An update that needs a restart keeps the updater's message so the row says why.
                    r.Message = res.Status == SoftwareUpdateStatus.RestartRequired ? res.Message : null;
                    if (res.Verification == UpdateVerification.Verified && !string.IsNullOrEmpty(res.ReportedVersion))
                        r.Note = Loc.F("Scan.SwUpd.Verified", res.ReportedVersion);
                    // One item is logged under the software category's log name; a missing
                    // category or a logging failure is ignored.
                    try { ActivityLog.Add("cat:" + Cats.First(c => c.Key == "software").LogName, 1, 0); } catch (Exception) { }
                }
                else
                {
                    // A success that isn't counted as done shows as a warning: NotUpdated when the
                    // version differs, NotConfirmed otherwise.
                    if (res.Succeeded)
                    {
                        r.Result = Loc.T(res.Verification == UpdateVerification.Differs ? "Scan.SwUpd.Status.NotUpdated" : "Scan.SwUpd.Status.NotConfirmed");
                        r.ResultKind = "warn";
                        r.Message = res.Message;
                        return;
                    }
                    // Cancelled and AwaitingApproval show as Skipped with an empty kind rather
                    // than as a failure.
                    var skipped = res.Status == SoftwareUpdateStatus.Cancelled || res.Status == SoftwareUpdateStatus.AwaitingApproval;
                    r.Result = Loc.T(skipped ? "Scan.SwUpd.Status.Skipped" : "Scan.SwUpd.Status.Failed");
                    r.ResultKind = skipped ? "" : "fail";
                    r.Message = res.Message;
                    // Only skipped or failed rows get a download link, and only what SafeHttps
                    // returns for the updater's link.
                    r.DownloadUrl = Services.SoftwareUpdater.WingetOutput.SafeHttps(res.DownloadUrl);
                }
            });
        }


        // ---- every list up front: boot, language, rebuild ----

        /// <summary>
        /// The autostart targets, normalized. The first call reads them; later calls use the cached list
        /// and refresh it in the background.
        /// </summary>
        private List<string> AutostartNormalized()
        {
            // The field is read once, so a background refresh that replaces _autostart during this
            // call can't change what this call returns.
            var cached = _autostart;
            if (cached == null)
            {
                // A failed read caches an empty list, so later calls go to the background refresh.
                try { cached = new List<string>(AutostartTargets.Get(false)); }
                catch (Exception) { cached = new List<string>(); }
                _autostart = cached;
            }
            else RunLow(System.Threading.ThreadPriority.Lowest, () => _autostart = new List<string>(AutostartTargets.Get(false)));
            // Paths that normalize to null are dropped.
            return cached.Select(LastUsedRules.NormalizePath).Where(p => p != null).ToList();
        }

        private static long BloatFolderSize(string folder)
        {
            var size = Services.Bloatware.BloatwareService.MeasureFolder(folder);
            // The size is remembered per folder in _bloatSizes; a null or empty folder is measured
            // but not stored.
            if (!string.IsNullOrEmpty(folder)) _bloatSizes[folder] = size;
            return size;
        }

        /// <summary>
        /// Runs the work on its own background thread at the given, lowered priority, so it doesn't
        /// fight the thread that draws the screen. A failure is logged.
        /// </summary>
        private static void RunLow(System.Threading.ThreadPriority priority, Action work)
        {
            new System.Threading.Thread(() =>
            {
                // The catch matters: an unhandled exception on a plain thread would end the
                // process.
                try { work(); } catch (Exception e) { Log("[speed] background", e); }
            })
            { IsBackground = true, Priority = priority, Name = "DraleRel background fill" }.Start();
        }

        /// <summary>
        /// Rates the paths that still need a rating on background readers and hands the results to
        /// <paramref name="apply"/> on the UI thread in batches, once more than 150 ms have passed
        /// since the last batch, so the screen repaints a few times rather than once per name.
        /// </summary>
        private void RateLater(IEnumerable<string> paths, Action<Dictionary<string, TrustResult>> apply)
        {
            // Only paths that still need a rating are queued; when none are left no thread starts
            // and apply is never called.
            var todo = new System.Collections.Concurrent.ConcurrentQueue<string>(TrustDisplay.StillToRate(paths));
            if (todo.IsEmpty) return;
            // Keys ignore case, so paths that differ only in case share one entry.
            var batch = new Dictionary<string, TrustResult>(StringComparer.OrdinalIgnoreCase);
            var gate = new object();
            var swatch = System.Diagnostics.Stopwatch.StartNew();
            // At most two readers: a check is a disk read and a signature check.
            var readers = System.Math.Min(2, todo.Count);
            Action flush = () =>
            {
                Dictionary<string, TrustResult> send;
                // Copying and clearing under the lock lets readers keep adding while apply runs.
                // Restarting the stopwatch opens the next 150 ms window.
                lock (gate) { if (batch.Count == 0) return; send = new Dictionary<string, TrustResult>(batch, StringComparer.OrdinalIgnoreCase); batch.Clear(); swatch.Restart(); }
                Run(() => { try { apply(send); } catch (Exception e) { Log("[speed] apply ratings", e); } });
            };
            for (var w = 0; w < readers; w++)
                RunLow(System.Threading.ThreadPriority.BelowNormal, () =>
                {
                    while (todo.TryDequeue(out var p))
                    {
                        TrustResult t;
                        try { t = TrustRatingService.GetTrustRating(p); }
                        catch (Exception) { t = new TrustResult { Level = TrustLevel.Unknown, Publisher = Loc.T("Tuneup.Trust.CouldntCheck") }; }
                        bool more;
                        // The time is checked under the same lock as the add, so a flush and an
                        // add can't overlap on the batch.
                        lock (gate) { batch[p] = t; more = swatch.ElapsedMilliseconds > 150; }
                        if (more) flush();
                    }
                    // The last flush sends what is left once the queue is empty; with two readers,
                    // one of them may find the batch empty and return.
                    flush();
                });
        }

        /// <summary>
        /// Reads the full screen for <paramref name="key"/> on a background thread and swaps it in for
        /// the one shown, but only while that screen is still shown: a failure, or a navigation that has
        /// moved on, leaves what was shown standing.
        /// </summary>
        private void ThenSwap(string key, Func<object> full)
        {
            // The generation is taken before the read starts, so any navigation during the read
            // makes the result stale.
            var gen = _navGen;
            RunLow(System.Threading.ThreadPriority.BelowNormal, () =>
            {
                object vm;
                try { vm = full(); }
                catch (Exception e) { Log("[speed] " + key + " full read", e); return; }
                Run(() =>
                {
                    var h = Current;
                    // Checked on the UI thread, right before the swap, against the holder shown at
                    // that moment.
                    if (_navGen != gen || h == null || h.Key != key) return;
                    // Key, Off, OffText and Notice are kept; only Screen is replaced, in a new
                    // holder.
                    Current = new ScreenHolder { Key = h.Key, Off = h.Off, OffText = h.OffText, Notice = h.Notice, Screen = vm };
                });
            });
        }

        /// <summary>
        /// The startup items, read the quick way, while the optimizer service reads its own list in the
        /// background.
        /// </summary>
        private static List<Services.Models.StartupItem> StartupItemsQuick(IStartupOptimizerWindowsService svc)
        {
            List<Services.Models.StartupItem> quick;
            // The read happens inside the scope returned by Quick(), which is disposed right
            // after, even if the read throws.
            using (Services.WindwsStartupOptimizerUtils.Quick())
                quick = new Services.WindwsStartupOptimizerUtils(Get<ILog>()).getStartupItemList();
            // The optimizer's own list is read in the background; nothing here waits for it.
            RunLow(System.Threading.ThreadPriority.Lowest, () => ((IStartupOptimizerService)svc).GetItemsAsync().Wait());
            // A null list from the quick read becomes an empty one.
            return quick ?? new List<Services.Models.StartupItem>();
        }

        // ---- My PC: instant numbers, real data swapping in after ----

        private object BuildMyPc()
        {
            // The full read starts every time, even when a cached screen is returned, so the shown
            // screen is replaced if it is still on "mypc".
            ThenSwap("mypc", BuildMyPcFull);
            // The cached screen is reused only if it was built in the current language; otherwise
            // the quick screen is built.
            if (_myPcLast != null && _myPcLastLang == Loc.Language.Code) return _myPcLast;
            return BuildMyPcQuick();
        }
    }
}
