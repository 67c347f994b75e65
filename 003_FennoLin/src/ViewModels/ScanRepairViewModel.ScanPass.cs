/*
 * Runs one full scan pass and turns what it found into review groups. Unless the scan came from
 * the context menu, it starts the software check in the background and runs junk (with tracking
 * cookies), registry, software-update and app-junk phases, running some of them in parallel
 * according to ScanPlan. It then runs the spyware phase when IsActivated. Each phase adds its
 * fixes to the shared _fixes list and advances the shared TotalObjectsScanned counter, which is
 * split into per-group history records by subtraction, so the phase order matters. Afterwards the
 * collected fixes are grouped into the junk, cookie, spyware, registry and fragmentation
 * collections the user reviews.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Windows;
using FennoLin.ViewModels.Antispyware;
using FennoLin.Utils;
using Prism.Mvvm;
using Prism.Commands;
using Microsoft.Win32;
using Services;
using Services.Interfaces;
using Services.Utils;
using Services.Definitions;
using Services.Models;
using Services.SoftwareUpdater;
using FennoLin.Interfaces.ViewModels;

namespace FennoLin.ViewModels
{
    internal partial class ScanRepairViewModel : BindableBase, IScanRepairViewModel
    {
        private async Task startScanAsync()
        {
            // A new statistics object with reset counters is made for each scan, so the cookie
            // count read after the junk phase and the detected errors saved in the finally block
            // cover only this run.
            this.ScanSettings.progressStatus.liveStatistics = new UsageStatisticsUtils(_logger);
            this.ScanSettings.progressStatus.liveStatistics.resetLiveCounters();
            string spywareSelectedSettings;
            uint errorsCount;
            // totalErrors and filesErrorsSum are snapshots of the running TotalObjectsScanned;
            // both stay 0 on a context-menu scan, so the spyware history record then receives the
            // whole total.
            uint filesErrorsSum = 0;
            uint totalErrors = 0;
            // Set only at the very end of the try block, and only when the scan was not cancelled;
            // any exception leaves it false, so no completed scan is recorded.
            bool fullCleanupFinished = false;
            Action<SoftwareUpdateScanResult> onWinget = null;
            bool wingetLate = false;
            try
            {
                // A context-menu spyware scan skips every phase except spyware.
                if (!IsContextMenuSpywareScan)
                {
                    SoftwareUpdateScanResult scanResult = null;
                    Task<bool> softwareTask = null;
                    SoftwareUpdateScanResult wingetEarly = null;
                    bool softwareShown = false;
                    bool softwareFinal = false;
                    // Early-result handler: it keeps the latest winget result, then on the UI
                    // thread shows the cached check if one exists, otherwise this result. It does
                    // nothing once the scan is cancelled or while a verification is in progress.
                    onWinget = x =>
                    {
                        wingetEarly = x;
                        RunOnUi(() =>
                        {
                            if (scanCancellationToken.IsCancellationRequested ||
                                SoftwareUpdaterService.VerificationInProgress)
                                return;
                            var shown = SoftwareCheckCache.Load() ?? x;
                            var fixedShown = FixSoftwareReason(shown, false, scanCancellationToken);
                            ApplySoftwareResult(fixedShown);
                            if (fixedShown.State == Services.Models.SoftwareScanState.Outdated ||
                                fixedShown.State == Services.Models.SoftwareScanState.Updated)
                                PublishRepairDetails(true);
                        });
                    };
                    // Subscribed before the software task starts so an early result raised during
                    // the scan is not missed; it is removed when the software task finishes, or
                    // when the scan ends if the software task is not left running.
                    SoftwareUpdaterService.WingetResultReady += onWinget;
                    if (!scanCancellationToken.IsCancellationRequested &&
                        ScanSettings.SoftwareUpdates.IsSoftwareUpdatesScanEnabled)
                    {
                        // The software check runs on the thread pool while the other phases
                        // continue; the closure writes scanResult, which the software phase reads
                        // later.
                        softwareTask = Task.Run(() => RunCategory("software", scanCancellationToken, async c =>
                        {
                            await c.RunBounded(async t =>
                            {
                                var r = await SoftwareUpdaterService.ScanSoftwareAsync(t);
                                scanResult = r;
                                // A skipped check is re-raised as a NotChecked result through the
                                // same event, so the early-result handler still updates the
                                // display.
                                if (r.State == Services.Models.SoftwareScanState.Skipped)
                                    SoftwareUpdaterService.RaiseWingetResultReady(
                                        SoftwareUpdateScanResult.NotChecked(r.Reason, "skipped"));
                            });
                        }));
                    }

                    // When the plan runs junk and registry together, the registry phase starts here
                    // and is later awaited in place of the inline registry phase; otherwise junkTask
                    // is null and registry runs inline after junk.
                    var junkAndRegistryTogether = ScanPlan.Current ?? ScanPlan.Default;
                    var junkTask = !junkAndRegistryTogether.RunTogether("junk", "registry") ? null : Task.Run(() => RunCategory("registry", scanCancellationToken, c =>
                    {
                        _fixes.AddRange(c.Fixes);
                        return Task.CompletedTask;
                    }));

                    // App junk starts now if the plan pairs it with junk or with registry;
                    // otherwise it runs inline after the software phase.
                    var appJunkTask = !junkAndRegistryTogether.RunTogether("junk", "appjunk") &&
                                          !junkAndRegistryTogether.RunTogether("registry", "appjunk")
                        ? null
                        : Task.Run(() => RunAppJunk());
                    SetRunning("trackingcookies");

                    // The cookie set lives under the junk category, so its budget is the sum.
                    var junkLimit = ScanWatchdog.Limits;
                    // The junk run also covers cookies, so each bound is the sum: for example,
                    // soft limits of 30 and 10 give a soft limit of 40.
                    var cookieLimit = new ScanLimit(
                        junkLimit.For("junk").Soft + junkLimit.For("cookies").Soft,
                        junkLimit.For("junk").Hard + junkLimit.For("cookies").Hard);
                    await RunCategoryCore("junk", scanCancellationToken, c =>
                    {
                        // The fix count is always added to FileCount, but fixes from an abandoned
                        // watch are not added to _fixes, so they never reach the review lists.
                        FileCount += (uint)c.Fixes.Count;
                        if (!c.Watch.Abandoned) _fixes.AddRange(c.Fixes);
                        return Task.CompletedTask;
                    }, cookieLimit);
                    // The junk category now covers the cookie set too, so if junk fell off
                    // the edge during the scan, cookies did as well — say so honestly.
                    {
                        // If junk ended incomplete because it was abandoned, the same outcome is
                        // recorded for cookies, since they ran inside it.
                        var junkOutcome = ScanWatchdog.OutcomeOf("junk");
                        if (junkOutcome != CategoryOutcome.Completed && ScanWatchdog.WasAbandoned("junk"))
                            ScanWatchdog.Record("cookies", junkOutcome);
                    }
                    FilesTrackingCookies = (uint)ScanSettings.progressStatus.liveStatistics.getLiveTrackingCookiesErrors();
                    
                    if (IsAnyFilesSettingsEnabled())
                        FileScanProgress = 100;
                    // The running total is persisted after each phase so the stored history
                    // follows progress.
                    _scanHistroyRepository.UpdateCurrentScannedObjects(TotalObjectsScanned);
                    TrackingCookiesOpacity = 1;
                    JunkFilesOpacity = 1;
                    SetRunning("registryissues");
                    
                    // Either waits for the parallel registry task or runs the registry phase inline
                    // and collects its fixes.
                    if (junkTask != null) await junkTask; else
                    await RunCategory("registry", scanCancellationToken, c =>
                    {
                        _fixes.AddRange(c.Fixes);
                        return Task.CompletedTask;
                    });
                    
                    if (IsAnyRegistrySettingsEnabled())
                        RegistryScanProgress = 100;
                    
                    // Snapshot taken after junk and registry; the "Registry" history record gets
                    // the whole running total at this point.
                    totalErrors = TotalObjectsScanned;
                    _scanHistroyRepository.InsertScanHistoryGroupItem("Registry", TotalObjectsScanned, DateTime.Now - scanTimeBuffer, EnabledRegistrySettings());
                    _scanHistroyRepository.UpdateCurrentScannedObjects(TotalObjectsScanned);
                    RegistryIssuesOpacity = 1;
                    if (!scanCancellationToken.IsCancellationRequested)
                    {
                        if (ScanSettings.SoftwareUpdates.IsSoftwareUpdatesScanEnabled)
                        {
                            SetRunning("softwareupdater");
                            CurrentlyScannedCategory = "Software Updates";
                            // In background mode with automatic program updates on, the scan waits
                            // for the software task; otherwise it awaits the task only if it has
                            // already finished.
                            var waitForSoftware = BackgroundScanMode.IsActive && AutoUpdatePrograms.IsOn;
                            var softwareFailed = false;
                            if (softwareTask != null && (waitForSoftware || softwareTask.IsCompleted))
                                softwareFailed = await softwareTask;

                            // Task still running: the early winget result is shown, else the
                            // cached one, else a NotChecked placeholder. SoftwareStillChecking is
                            // true only when neither an early nor a cached result exists.
                            if (softwareTask != null && !softwareTask.IsCompleted)
                            {
                                var early = wingetEarly;
                                var cached = early == null ? SoftwareCheckCache.Load() : null;
                                SoftwareStillChecking = early == null && cached == null;
                                ApplySoftwareResult(
                                    early ?? cached ?? SoftwareUpdateScanResult.NotChecked(SoftwareScanReason.WingetDisabled, "none"));
                                softwareShown = true;
                                wingetLate = true;
                                // CancellationToken is a struct, so this copy keeps the unawaited
                                // continuation checking the token this scan started with.
                                var token = scanCancellationToken;
                                TaskExt.Forget(softwareTask.ContinueWith(t =>
                                {
                                    SoftwareUpdaterService.WingetResultReady -= onWinget;
                                    // t.Result is the bool returned by the software category run,
                                    // passed on as the failure flag.
                                    var fixedResult = FixSoftwareReason(scanResult, t.Result, token);
                                    if (token.IsCancellationRequested) return;
                                    if (fixedResult.State != Services.Models.SoftwareScanState.Skipped) ApplySoftwareResult(fixedResult);
                                    else SoftwareStillChecking = false;
                                    // Any result that is not Skipped is cached here; the
                                    // finished-task branch below caches only Completed results.
                                    if (fixedResult.State != Services.Models.SoftwareScanState.Skipped)
                                        SoftwareCheckCache.Save(fixedResult);
                                    RunOnUi(() =>
                                    {
                                        if (token.IsCancellationRequested) return;
                                        // Read before publishing, so the repair list is refiltered
                                        // only when it was showing outdated software.
                                        var wasOutdated = SoftwareOutdated;
                                        PublishRepairObject(null);
                                        PublishRepairDetails(true);
                                        if (wasOutdated) RefilterRepairList(null);
                                    });
                                }), "software check (late)");
                            }
                            else
                            {
                                // Unsubscribing now stops a later early result from overwriting
                                // the final one applied below.
                                SoftwareUpdaterService.WingetResultReady -= onWinget;
                                softwareFinal = true;
                                scanResult = FixSoftwareReason(scanResult, softwareFailed, scanCancellationToken);
                                if (scanResult.State == Services.Models.SoftwareScanState.Completed)
                                    SoftwareCheckCache.Save(scanResult);
                                ApplySoftwareResult(scanResult);
                            }
                        }
                        else
                        {
                            // With software updates disabled, the result and its error groups are
                            // cleared.
                            SoftwareUpdateScan = null;
                            SoftwareUpdaterErrors = new ObservableCollection<ErrorGroup>();
                        }
                        AppUpdatesProgress = 100;

                        Console.WriteLine("--> after updates");

                        SoftwareUpdaterOpacity = 1;
                    }

                   // The clock restarts here, so the "Files" history duration spans the software
                   // and app-junk phases.
                   scanTimeBuffer = DateTime.Now;
                   // Either waits for the parallel app-junk task or runs the app-junk phase
                   // inline.
                   if (appJunkTask != null) await appJunkTask; else await RunCategory("appjunk", scanCancellationToken, c =>
                    {
                        _fixes.AddRange(c.Fixes);
                        return Task.CompletedTask;
                    });
                    if (IsAnyAppsScanSettingsEnabled())
                        AppsScanProgress = 100;
                    _scanHistroyRepository.UpdateCurrentScannedObjects(TotalObjectsScanned);
                    // Example: a total of 500 after registry and 650 after app junk gives the
                    // "Files" record 150.
                    filesErrorsSum = TotalObjectsScanned - totalErrors;
                    _scanHistroyRepository.InsertScanHistoryGroupItem("Files", filesErrorsSum, DateTime.Now - scanTimeBuffer, EnabledFilesrySettings());
                    _scanHistroyRepository.UpdateCurrentScannedObjects(TotalObjectsScanned);
                }
                // Spyware runs only when IsActivated; on a context-menu scan it is the only phase.
                if (IsActivated)
                {

                    scanTimeBuffer = DateTime.Now;
                                     
                    SetRunning("spyware");

                    // The exhaustive budget applies to context-menu scans, background mode, or any
                    // selected drive option (a whole-drive walk).
                    var useExhaustive = IsContextMenuSpywareScan || BackgroundScanMode.IsActive
                        || SpywareScanSettings.Any(x =>
                            (x.IsSelected) &&
                            x.IsDriveOption);
                    // A spyware partition walk obeys its own two-level budget (drives is a sub-scope)
                    var spywareLimit = ScanWatchdog.Limits.For(useExhaustive ? "spywaredrives" : "spyware");
                    await RunCategoryCore("spyware", scanCancellationToken, c => c.RunBounded(
                        new Func<CancellationToken, bool>(tok => { ScanSpyware(tok); return true; })), spywareLimit);
                    SpywareOpacity = 1;
                    spywareSelectedSettings = "";
                    // Each selected name is followed by ";", so "A" and "B" give "A;B;".
                    SpywareScanSettings.Where(s => s.IsSelected).ToList().ForEach(
                        s => spywareSelectedSettings += (s.DisplayName + ";"));
                    // Spyware gets what remains: with totals 500, 150 and 720, the record gets 70.
                    _scanHistroyRepository.InsertScanHistoryGroupItem("Spyware", (TotalObjectsScanned - totalErrors - filesErrorsSum), DateTime.Now - scanTimeBuffer, spywareSelectedSettings);
                    _scanHistroyRepository.UpdateCurrentScannedObjects(TotalObjectsScanned);
                }

                // A user-stopped scan is not a complete one
                fullCleanupFinished = !scanCancellationToken.IsCancellationRequested;
            }
            catch (AggregateException e)
            {
                // Exceptions are logged and swallowed, so results are still built below from
                // whatever fixes were collected before the failure; a cancellation is logged the
                // same way.
                _logger.Error("AggregateException ", e);
            }
            catch (OperationCanceledException e)
            {
                _logger.Error("OperationCanceledException ", e);
            }
            catch (Exception e)
            {
                _logger.Error("Error when scanning", e);
            }
            finally
            {
                // Cleared so the next scan runs every phase again, also where the spyware phase did
                // not run (not activated).
                IsContextMenuSpywareScan = false;
                // A completed record is written only for a full, uncancelled run; live detected
                // errors are saved in every case.
                if (fullCleanupFinished)
                    ScanRecord.Completed(ScanSettings.progressStatus.liveStatistics);
                if (onWinget != null && !wingetLate)
                    SoftwareUpdaterService.WingetResultReady -= onWinget;
                ScanSettings.progressStatus.liveStatistics.saveLiveDetectedErrors();
            }

            DrainFound();

            // The all-time totals are read again on the thread pool, not awaited.
            _ = Task.Run(() => { _statisticsEngine.Refresh(); });

            Errors = ErrorModel.Create(_fixes);

            errorsCount = 0;
            // A FileFix counts its nFilesNumber and every other fix counts 1, so fixes of 3 and 5
            // files plus one registry fix give 9.
            _fixes.ForEach(f =>
            {
                if (f is FileFix) errorsCount += (f as FileFix).nFilesNumber;
                else errorsCount += 1;
            });

            // Added to the existing value rather than replacing it.
            TotalErrorsFound += (int)errorsCount;

            // File fixes whose category does not contain "tracking" (in any case) form a two-level
            // tree: grouped by RootCategory, then by Category, with every group ticked.
            JunkFileErrors = new ObservableCollection<ErrorGroupPlus>(
                                    Errors
                                    .Where(e => e.FixType == FixTypes.File && !e.Category.ToLower().Contains("tracking"))
                                    .SelectMany(e => e.Items)
                                    .ToList().GroupBy(e => e.RootCategory)
                                    .Select(g => new ErrorGroupPlus
                                    {
                                        Category = g.Key,
                                        ShouldFix = true,
                                        Items =
                                            new ObservableCollection<ErrorGroup>(g.ToList().GroupBy(g1 => g1.Category)
                                           .Select(g2 => new ErrorGroup { Category = g2.Key,
                                               Items = new ObservableCollection<IErrorItem>(g2.ToList()),
                                               ShouldFix=true })
                                           .ToList())
                                    })
                                    .ToList());
            
            TrackingCookiesErrors = CookieGroups(Errors);
            SpywareErrors = new ObservableCollection<ErrorGroup>(
                                Errors
                                .Where(e => e.FixType == FixTypes.Spyware)
                                .SelectMany(e => e.Items)
                                .ToList().GroupBy(e => e.Category)
                                .Select(g => new ErrorGroup { Category = g.Key,Items=new ObservableCollection<IErrorItem>(g.ToList()), ShouldFix=true } )
                                .ToList());
            // Spyware marked StartsUnticked starts with its item unticked; the enclosing group
            // stays ticked.
            SpywareErrors.SelectMany(sf => sf.Items)
                .OfType<FileSpywareErrorItem>()
                .Where(fs => fs.FileSpyware != null && fs.FileSpyware.StartsUnticked)
                .ToList().ForEach(fs => fs.ShouldFix = false);

            // Registry fixes are grouped one level deep by Category.
            RegistryErrors = new ObservableCollection<ErrorGroup>(
                                Errors
                                .Where(e => e.FixType == FixTypes.Registry)
                                .SelectMany(e => e.Items)
                                .ToList().GroupBy(e => e.Category)
                                .Select(g => new ErrorGroup { Category = g.Key, Items = new ObservableCollection<IErrorItem>(g.ToList()), ShouldFix=true })
                                .ToList());
            // Fragmentation appears as a single ticked group holding the fragments collection.
            RegistryFragmentsErrors = new ObservableCollection<ErrorGroup>
            {
                new ErrorGroup{ Category = "Registry Fragmentation", ShouldFix = true, Items = fragments }
            };

            UpdateFlags(3);
            // The software problem check runs on the thread pool and is not awaited.
            Task.Run(() => CheckAndUpdateSoftwareProblems());
        } 
    }
}
