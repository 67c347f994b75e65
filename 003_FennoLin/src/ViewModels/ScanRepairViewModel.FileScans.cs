/*
 * Runs the file, spyware and installed-application scans for the scan-and-repair screen and turns
 * their findings into the counters, progress values and result rows that the view binds. Each scan
 * reports through observable or event streams. Most live counters go through throttled
 * subscriptions whose flush delegates are called once after the scan finishes, so the last values
 * match the scanner's final state. Findings from producer threads are queued and then drained on
 * the dispatcher in batches, at most one every 250 ms, into the aggregated error rows and the
 * per-area result tiles. Leftover-file results can also be loaded from a Base64-encoded JSON
 * string instead of being scanned.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json;
using Prism.Mvvm;
using Services.AppScanner;
using Services.Definitions;
using Services.Interfaces;
using Services.Interfaces.AppScanner;
using Services.Interfaces.Antispyware;
using Services.Models;
using Services.Models.Antispyware;
using Services.SimpleFileScanner;
using FennoLin.Interfaces.ViewModels;
using FennoLin.ViewModels.AppScanner;
using FennoLin.ViewModels.Antispyware;
using Services.Utils;
using FennoLin.Utils;

namespace FennoLin.ViewModels
{
    internal partial class ScanRepairViewModel : BindableBase, IScanRepairViewModel, INotifyPropertyChanged
    {
        /// <summary>
        /// Runs the rule-driven file scan first and then the simple scan of custom locations, both
        /// under the same token. Each half contributes half of FileScanProgress, so the two
        /// together reach the full range.
        /// </summary>
        private async Task ScanFilesAsync(CancellationToken scanCancellationToken)
        {
            if(scanCancellationToken.IsCancellationRequested)
                return;

            // The object total before this scan, used at the end to rebuild the total from the
            // scanner's own exact count.
            var initialFileScanned = TotalObjectsScanned;

            // The scanner comes from a factory and is disposed when the block ends, after the
            // final flushes have read from it.
            using (var fileScanner = _fileScannerFactory())
            {
                // Live counters update the same properties the circle/summary/list
                // bind; they are throttled to keep the engine off the dispatcher.
                var flushFileStatus = SubscribeThrottled<FileScanProgressStatus>(fileScanner, status =>
                {
                    // This handler runs once per throttle tick with the latest status, not once
                    // for every status the scanner produced.
                    CurrentlyScannedItem = status.CurrentFile;
                    // Cookie categories still update the category, size and error values below,
                    // but they leave FileCount unchanged.
                    if (!string.IsNullOrEmpty(status.CurrentlyScannedCategory)
                        && !status.CurrentlyScannedCategory.ToLower().Contains("cookies"))
                    {
                        FileCount = status.ScannedFilesCount;
                    }

                    // Adds only the growth since the previous tick, in uint arithmetic. For
                    // example, 120 then 150 adds 30.
                    TotalObjectsScanned += status.ScannedFilesCount - _lastScannedFiles;
                    _lastScannedFiles = status.ScannedFilesCount;
                    TotalFileSize = status.TotalFileSize;
                    CurrentlyScannedCategory = status.CurrentlyScannedCategory;
                    ErrorCount = status.ErrorsCount;
                });

                var flushLiveStats = SubscribeThrottled<LiveStatisticsScanProgressStatus>(fileScanner, status =>
                {
                    LiveRegistryErrors = status.LiveRegistryErrors;
                    FilesTrackingCookies = status.LiveTrackingCookiesErrors;
                });

                var flushProgress = SubscribeThrottled<ProgressBarScanProgress>(fileScanner, status =>
                {
                    ScanProgress = status.ScanProgress;
                    // The rule scan fills only the first half of the file progress. For example,
                    // 80 becomes 40, and the simple scan adds the rest through
                    // SimpleFileScanProgressUpdated.
                    FileScanProgress = status.ScanProgress / 2f;
                });

                // Findings from this stream are queued and batched by OnErrorItemFound, not
                // handled one by one here.
                SubscribeToErrorSource(fileScanner);

                // Seeds the settings object passed to Scan with the current error count and
                // progress. The cast to uint drops any fractional part.
                ScanSettings.progressStatus.ErrorCount = ErrorCount;
                ScanSettings.progressStatus.ScanProgress = (uint)ScanProgress;

                var fileFixes = await fileScanner.Scan(ScanSettings, _rulesEngine.GetActiveFileRules(), scanCancellationToken);

                AddFixes(fileFixes);

                // Deliver the final (exact-at-completion) sample synchronously, so the
                // per-tick values converge to what the raw streams held.
                flushFileStatus();
                flushLiveStats();
                flushProgress();

                // Replaces the tick-by-tick total with the base value plus the scanner's exact
                // file count, so any missed delta does not last.
                TotalObjectsScanned = initialFileScanned + fileScanner.TotalFilesScanned;
            }

            // No custom location is scanned while _aiThisScan is set. Otherwise each selected
            // location becomes one rule carrying its path and whether it is a file.
            await _simpleFileScannerService.Scan(CustomScanLocations.Where(l => !_aiThisScan && l.IsSelected)
                .Select(l => new SimpleFileScanRule()
                {
                    IsFile = l.IsFile,
                    Path = l.FullPath,
                })
                .ToList(), scanCancellationToken);
        }

        /// <summary>
        /// Returns true as soon as any bool flag of any file area is set. If none is set, it falls
        /// back to whether a custom location is selected while _aiThisScan is clear.
        /// </summary>
        private bool IsAnyFilesSettingsEnabled()
        {
            foreach (var filesSetting in GetFileSettingsPropertyDictionary())
            {
                var properties = filesSetting.Value;
                foreach (var property in properties)
                {
                    // The cast cannot fail because the dictionary holds only bool properties. The
                    // key is the settings object that the property is read from.
                    var val = (bool)property.GetValue(filesSetting.Key);
                    if (val)
                        return true;
                }
            }

            return !_aiThisScan && CustomScanLocations.Any(s => s.IsSelected);
        }

        /// <summary>
        /// Only bool flags whose names contain "tracking", ignoring case, are checked. Custom
        /// locations are not considered here.
        /// </summary>
        private bool IsAnyTrackerSettingsEnabled()
        {
            foreach (var filesSetting in GetFileSettingsPropertyDictionary())
            {
                var properties = filesSetting.Value;
                foreach (var property in properties)
                {
                    if (property.Name.ToLower().Contains("tracking"))
                    {
                        var val = (bool) property.GetValue(filesSetting.Key);
                        if (val)
                            return true;
                    }
                }
            }

            return false;

        }

        /// <summary>
        /// Rebuilt by reflection on every call, and keyed by each area's settings instance. The
        /// collection initializer adds the entries one by one, so a null area or two areas sharing
        /// one instance would throw.
        /// </summary>
        private Dictionary<object, List<PropertyInfo>> GetFileSettingsPropertyDictionary()
        {
            return new Dictionary<object, List<PropertyInfo>>(){
                                                                { ScanSettings.WindowsExplorer, ScanSettings.WindowsExplorer.GetType()
                                                                                                                            .GetProperties()
                                                                                                                            .Where(p => p.PropertyType == typeof(bool)).ToList()},
                                                                { ScanSettings.WindowsFiles, ScanSettings.WindowsFiles.GetType()
                                                                                                                            .GetProperties()
                                                                                                                            .Where(p => p.PropertyType == typeof(bool)).ToList()},
                                                                { ScanSettings.InternetExplorer, ScanSettings.InternetExplorer.GetType()
                                                                                                                            .GetProperties()
                                                                                                                            .Where(p => p.PropertyType == typeof(bool)).ToList()},
                                                                { ScanSettings.Chrome, ScanSettings.Chrome.GetType()
                                                                                                                            .GetProperties()
                                                                                                                            .Where(p => p.PropertyType == typeof(bool)).ToList()},
                                                                { ScanSettings.Edge, ScanSettings.Edge.GetType()
                                                                                                                            .GetProperties()
                                                                                                                            .Where(p => p.PropertyType == typeof(bool)).ToList()},
                                                                { ScanSettings.Firefox, ScanSettings.Firefox.GetType()
                                                                                                                            .GetProperties()
                                                                                                                            .Where(p => p.PropertyType == typeof(bool)).ToList()},
                                                                { ScanSettings.Opera, ScanSettings.Opera.GetType()
                                                                                                                            .GetProperties()
                                                                                                                            .Where(p => p.PropertyType == typeof(bool)).ToList()},
                                                            };
        }

        /// <summary>
        /// Builds a list where every entry ends with ";", such as "A;B;C:\Temp;". It holds the
        /// enabled file flags, then the custom locations, then the apps. It returns an empty string
        /// when nothing matches.
        /// </summary>
        private string EnabledFilesrySettings()
        {
            var result = "";
            foreach (var filesSetting in GetFileSettingsPropertyDictionary())
            {
                var properties = filesSetting.Value;
                foreach (var property in properties)
                {
                    var val = (bool)property.GetValue(filesSetting.Key);
                    if (val)
                        result += property.Name + ";";
                }
            }

            CustomScanLocations.Where(s => !_aiThisScan && s.IsSelected).ToList().ForEach(s =>
            {
                result += s.FullPath + ";";
            });

            // Apps use the opposite rule from custom locations: every app is listed when
            // _aiThisScan is set.
            AppScanSettings.Where(a => _aiThisScan || a.IsSelected).ToList().ForEach(a =>
            {
                result+= a.AppName + ";";
            });

            return result;
        }

        /// <summary>
        /// Handles progress from the simple scanner. Each event's progress is halved and added, so
        /// the simple scan can fill only the second half of FileScanProgress.
        /// </summary>
        private void SimpleFileScanProgressUpdated(object sender, SimpleFileScanProgressEventArgs e)
        {
            AddFixes(e.Errors);
            Live.Add(e.Errors);

            TotalObjectsScanned += (uint)e.ScannedObjects;
            FileScanProgress += e.Progress / 2f;
        }

        /// <summary>
        /// Builds the list of target paths, runs the spyware scanner synchronously and records its
        /// results as fixes. A context-menu request scans only its single folder and ignores the
        /// spyware settings.
        /// </summary>
        private void ScanSpyware(CancellationToken scanCancellationToken)
        {
            if (scanCancellationToken.IsCancellationRequested)
                return;

            var pathsToScan = new List<string>();

            if (IsContextMenuSpywareScan)
            {
                pathsToScan = new List<string>() { SpywareScanFolder };
            }
            else if (IsAnySpywareScanSettingEnabled())
            {
                // When IsActivated is set, whole-drive options are honored. A non-drive option is
                // added only if its drive is not already selected as a whole. For example, with
                // drive C selected, an option on C adds nothing, but an option on D adds its
                // paths.
                if (this.IsActivated)
                {
                    var selectedDrives = SpywareScanSettings.Where(o => this.SpySel(o) && o.IsDriveOption).ToList();

                    selectedDrives.ForEach(d =>
                    {
                        pathsToScan.AddRange(d.Paths);
                    });

                    SpywareScanSettings.Where(o => this.SpySel(o) && !o.IsDriveOption).ToList().ForEach(o =>
                    {
                        if (!selectedDrives.Any(d => d.Drive == o.Drive))
                        {
                            pathsToScan.AddRange(o.Paths);
                        }
                    });
                }
                else
                {
                    // When IsActivated is clear, whole-drive options are ignored entirely.
                    SpywareScanSettings.Where(o => this.SpySel(o) && !o.IsDriveOption).ToList().ForEach(o =>
                    {
                        pathsToScan.AddRange(o.Paths);
                    });
                }
            }

            if (pathsToScan.Count > 0)
            {
                var fileSpywareScanner = this._fileSpywareScannerFactory.Create(new FileSpywareScanSettings()
                {
                    TargetPaths = pathsToScan,
                    Deep = BackgroundScanMode.IsActive,
                });

                // Found items go to OnFileSpywareFound without throttling, so each one reaches the
                // results list.
                fileSpywareScanner.Subscribe(Observer.Create<FileSpyware>(this.OnFileSpywareFound));

                // Pin the per-tick baselines and reset the per-scan counters; the
                // throttled handler adds the counters to these baselines.
                _spyBaseObjects = TotalObjectsScanned;
                _spyBaseErrors = ErrorCount;
                _spyBaseLive = LiveSpywareErrors;
                Interlocked.Exchange(ref _spyScanned, 0);
                Interlocked.Exchange(ref _spyErrors, 0);
                // This unthrottled subscription counts every status, while the throttled one below
                // only applies the counts. This split keeps the totals exact even though most
                // ticks are skipped.
                fileSpywareScanner.Subscribe(Observer.Create<FileSpywareScanProgressStatus>(this.CountFileSpywareProgress));
                var flushFileSpyware = SubscribeThrottled<FileSpywareScanProgressStatus>(
                    fileSpywareScanner,
                    this.OnFileSpywareScanProgress);

                // Scan blocks until it is done, so the flush that follows applies the final
                // counts.
                var pfixes = fileSpywareScanner.Scan(scanCancellationToken, IsContextMenuSpywareScan);

                flushFileSpyware();

                AddFixes(pfixes.Select(s => new FileSpywareFix(s)).ToList());

            }
            // Cleared after every run that gets past the cancellation check, whether or not any
            // path was scanned.
            this.IsContextMenuSpywareScan = false;
        }

        private bool IsAnySpywareScanSettingEnabled()
        {
            return SpywareScanSettings.Any(SpySel);
        }

        /// <summary>
        /// Runs for each status on the producer side. The Interlocked calls keep these counters
        /// consistent with the reads made on throttle ticks.
        /// </summary>
        private void CountFileSpywareProgress(FileSpywareScanProgressStatus progress)
        {
            Interlocked.Increment(ref _spyScanned);
            if (progress.IsError)
                Interlocked.Increment(ref _spyErrors);
        }

        /// <summary>
        /// Error statuses leave the displayed item and category alone but still move the counters.
        /// </summary>
        private void OnFileSpywareScanProgress(FileSpywareScanProgressStatus progress)
        {
            if (!progress.IsError)
            {
                CurrentlyScannedCategory = "Spyware";
                CurrentlyScannedItem = progress.FilePath;
            }

            // Applied per throttle tick from the baselines and counters.
            var errs = (uint)Interlocked.Read(ref _spyErrors);
            // Both error figures grow by the same per-scan error count from their own baselines.
            // For example, a base of 7 errors and 3 new ones shows 10.
            ErrorCount = _spyBaseErrors + errs;
            LiveSpywareErrors = _spyBaseLive + errs;
            TotalObjectsScanned = _spyBaseObjects + (uint)Interlocked.Read(ref _spyScanned);
            SpywareScanProgress = progress.ScanProgress;
        }

        /// <summary>
        /// Called on the scanner's thread. It posts the update to the dispatcher at background
        /// priority so the bound collections change only on the UI thread.
        /// </summary>
        private void OnFileSpywareFound(FileSpyware fileSpyware)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
            {
                FileCount++;
                // Size is stored in megabytes. For example, 3,145,728 bytes adds 3.0.
                TotalFileSize += SpywareSize(fileSpyware) / (1024.0 * 1024.0);
                ErrorCount++;
                LiveSpywareErrors++;

                this.AddFileSpywareErrorItem(fileSpyware);

                // Per-area Scan-Results tile.
                _scanResults.OnError(fileSpyware);
                ScanSettings.progressStatus.liveStatistics.live_FileSpyware++;
            }));
        }

        /// <summary>
        /// All spyware findings share one aggregated row. The first one creates the row, and later
        /// ones add 1 to its count and add their byte size.
        /// </summary>
        private void AddFileSpywareErrorItem(FileSpyware fileSpyware)
        {
            var existingErrorItem = ErrorItems.FirstOrDefault(errorItem => errorItem.ErrorType == ErrorTypes.FileSpyware);
            if (existingErrorItem != null)
            {
                existingErrorItem.Count += 1;
                existingErrorItem.ByteSize = existingErrorItem.ByteSize + (ulong)SpywareSize(fileSpyware);
            }
            else
            {
                ErrorItems.Add(new ErrorItemInfo(FixTypes.File, ErrorTypes.FileSpyware)
                {
                    Count = 1,
                    ByteSize = (ulong)SpywareSize(fileSpyware)
                });
            }
        }

        /// <summary>
        /// A negative Size means it was not reported, so the size is read from disk. The result is
        /// clamped at 0, so a failed read such as -1 counts as 0 bytes.
        /// </summary>
        private static long SpywareSize(FileSpyware f)
        {
            return f.Size < 0 ? Math.Max(0, FileUtils.GetFileSize(f.Path)) : f.Size;
        }

        /// <summary>
        /// When _aiThisScan is set, every configured app is scanned. Otherwise only the selected
        /// ones are. Progress comes back through AppScanProgressEventArgs events.
        /// </summary>
        private async Task ScanApplicationsAsync(CancellationToken scanCancellationToken)
        {
            if (scanCancellationToken.IsCancellationRequested)
                return;

            var selectedApps = AppScanSettings.Where(a => _aiThisScan || a.IsSelected).Select(a => a.AppInfo).ToList();
            await _appScannerService.ScanApplications(selectedApps, scanCancellationToken);
        }

        private void AppScanProgressUpdated(object sender, AppScanProgressEventArgs e)
        {
            // Each event carries one kind of payload. Event types not listed here are ignored.
            switch (e.Type)
            {
                case AppScanProgressEventTpye.ScanAreaProgress:
                    AppsScanProgress = e.Progress;
                    break;
                case AppScanProgressEventTpye.ScanState:
                    CurrentlyScannedCategory = e.Application;
                    CurrentlyScannedItem = e.ScanArea;
                    break;
                case AppScanProgressEventTpye.FileError:
                    // Each file error counts as one found file and one scanned object.
                    FileCount += (uint)e.Errors.Count;
                    TotalObjectsScanned += (uint)e.Errors.Count;
                    // The sizes are summed in bytes and then converted to megabytes, the same unit
                    // TotalFileSize uses elsewhere.
                    TotalFileSize += e.Errors.Select(s => (double)(s as FileFix).nFileSize).Sum() / (1024.0 * 1024.0);
                    if (e.Errors.Count > 0)
                    {
                        OnErrorItemFound(e.Errors);
                    }

                    AddFixes(e.Errors);
                    break;
                case AppScanProgressEventTpye.RegistryError:
                    // Registry findings raise only the registry counter. They do not affect
                    // FileCount or the size total.
                    LiveRegistryErrors += (uint)e.Errors.Count;
                    if (e.Errors.Count > 0)
                    {
                        OnErrorItemFound(e.Errors);
                    }

                    AddFixes(e.Errors);
                    break;
            }
        }

        /// <summary>
        /// This check uses IsSelected alone, without the _aiThisScan override used when the scan
        /// and the summary pick apps.
        /// </summary>
        private bool IsAnyAppsScanSettingsEnabled()
        {
            return AppScanSettings.Any(a=>a.IsSelected);
        }

        private IDisposable SubscribeToErrorSource(IErrorSource errorSource)
        {
            // Each batch the source emits goes into the queued, batched path of OnErrorItemFound.
            return errorSource.Subscribe(Observer.Create<IEnumerable<IFix>>(OnErrorItemFound));
        }

        /// <summary>
        /// Producer-thread handoff: queues the findings and posts at most one
        /// delayed drain; the drain does the single dispatcher round-trip.
        /// </summary>
        private void OnErrorItemFound(IEnumerable<IFix> errors)
        {
            try
            {
                // Failures from Live are swallowed so that the findings are still queued below.
                Live.Add(errors);
            }
            catch (Exception)
            {
                //ignore
            }

            foreach (var fix in errors)
            {
                // Null entries are skipped, so the drain never has to check for them.
                if (fix != null)
                {
                    _foundQueue.Enqueue(fix);
                }
            }

            // Only the caller that changes the flag from 0 to 1 schedules a drain. Findings that
            // arrive while a drain is pending wait in the queue for it.
            if (Interlocked.CompareExchange(ref _foundDrainPosted, 1, 0) != 0)
                return; // a drain is already in flight; it will pick these up

            // One dispatcher round-trip per 250 ms window, not per produced fix.
            Task.Delay(250).ContinueWith(_ => Application.Current?.Dispatcher.BeginInvoke(
                DispatcherPriority.Background, (Action)DrainFound));
        }

        /// <summary>Drains queued findings onto the error-items UI list (dispatcher thread).</summary>
        private void DrainFound()
        {
            // Clearing the flag before reading the queue means any fix enqueued during this drain
            // schedules a fresh one, so nothing is left waiting unseen.
            Interlocked.Exchange(ref _foundDrainPosted, 0);

            var fileFixes = new List<FileFix>();
            var registryFixes = new List<RegistryFix>();

            // Anything enqueued after the flag was cleared schedules the next drain.
            while (_foundQueue.TryDequeue(out var fix))
            {
                // Fixes that are neither FileFix nor RegistryFix are removed from the queue and
                // dropped.
                if (fix is FileFix fileFix)
                {
                    fileFixes.Add(fileFix);
                }
                else if (fix is RegistryFix registryFix)
                {
                    registryFixes.Add(registryFix);
                }
            }

            // An empty window returns early and raises no tile notification.
            if (fileFixes.Count == 0 && registryFixes.Count == 0)
                return;

            // One coalesced refresh per window: the per-area tiles and the
            // error-items rows update together with notifications suppressed.
            _scanResults.Quiet = true;
            // The finally block turns Quiet back off even if a handler throws, so later tile
            // updates still send notifications.
            try
            {
                if (fileFixes.Count > 0)
                    OnFileErrorItemFound(fileFixes);
                if (registryFixes.Count > 0)
                    OnRegistryErrorItemFound(registryFixes);
            }
            finally
            {
                _scanResults.Quiet = false;
            }

            // End-of-window notification for the suppressed updates.
            _scanResults.NotifyPropertyChanged();
        }

        /// <summary>
        /// Merges each file finding into the row for its ErrorType. For example, a row with count 5
        /// and 1000 bytes, plus a fix of 2 files and 300 bytes, becomes 7 and 1300. It also updates
        /// that finding's area tile.
        /// </summary>
        private void OnFileErrorItemFound(IEnumerable<FileFix> newErrors)
        {
            foreach (var newError in newErrors)
            {
                // A linear search. ErrorType is the only merge key, so fixes of the same type from
                // different areas share one row.
                var existingErrorItem = ErrorItems.FirstOrDefault(errorItem => errorItem.ErrorType == newError.ErrorType);
                var errorItem = CreateErrorItemFromFileError(newError);
                if (existingErrorItem != null)
                {
                    existingErrorItem.Count += errorItem.Count;
                    existingErrorItem.ByteSize = existingErrorItem.ByteSize + errorItem.ByteSize;
                }
                else
                {
                    ErrorItems.Add(new ErrorItemInfo(newError.FixType, newError.ErrorType)
                    {
                        Count = errorItem.Count,
                        ByteSize = errorItem.ByteSize
                    });
                }

                // Per-area Scan-Results tile update.
                _scanResults.OnError(newError);
            }
        }

        /// <summary>
        /// Each registry finding adds 1 to its type's row and carries no byte size. The area tiles
        /// are not touched here.
        /// </summary>
        private void OnRegistryErrorItemFound(IEnumerable<RegistryFix> newErrors)
        {
            foreach (var newError in newErrors)
            {
                var existingErrorItem = ErrorItems.FirstOrDefault(errorItem => errorItem.ErrorType == newError.ErrorType);
                if (existingErrorItem != null)
                {
                    existingErrorItem.Count += (ulong)1;
                }
                else
                {
                    ErrorItems.Add(new ErrorItemInfo(newError.FixType, newError.ErrorType)
                    {
                        Count = 1
                    });
                }
            }
        }

        private static ErrorItemInfo CreateErrorItemFromFileError(FileFix error)
        {
            // Missing-uninstaller findings count as one item with no size, whatever the fix's file
            // fields say.
            if (error.ErrorType == ErrorTypes.MissingUninstallerFile)
            {
                return new ErrorItemInfo(error.FixType, error.ErrorType)
                {
                    Count = 1
                };
            }

            return new ErrorItemInfo(error.FixType, error.ErrorType)
            {
                Count = error.nFilesNumber,
                ByteSize = error.nFileSize,
            };
        }



        /// <summary>
        /// Loads leftover-file results from EncodedLeftoverFiles, which is Base64 over UTF-8 JSON
        /// holding a list of FileErrorItem. These replace the current fixes, counters and error
        /// model. Null or empty input changes nothing.
        /// </summary>
        public void SetScanResults()
        {
            if (string.IsNullOrEmpty(EncodedLeftoverFiles))
                return;

            try
            {
                var jsonBytes = Convert.FromBase64String(EncodedLeftoverFiles);
                var json = Encoding.UTF8.GetString(jsonBytes);

                // The fixes are cleared before the JSON is read. If any later step throws, the
                // catch leaves them cleared and the counters unchanged.
                _fixes.Clear();
                // A JSON null gives a null list, and the Select that follows then throws into the
                // catch.
                var foundFixes = JsonConvert.DeserializeObject<List<FileErrorItem>>(json);
                // Each entry becomes a leftover-file fix counted as one file, with its size taken
                // from TotalSize.
                _fixes.AddRange(foundFixes.Select(err => new FileFix(
                    ErrorTypes.LeftoverFile,
                    err.FileName,
                    err.FolderName,
                    "Leftover File",
                    "",
                    1,
                    err.TotalSize,
                    false)).ToList());

                // The error model is built from the new fixes before the counters are set.
                Errors = ErrorModel.Create(_fixes);

                // Each loaded entry counts as one scanned object and one found file, so both
                // totals equal the list length.
                TotalObjectsScanned = (uint)_fixes.Count;
                FileCount = (uint)_fixes.Count;

                // Adds the raw byte sizes onto whatever WindowsFilesSize already held. Unlike
                // TotalFileSize, they are not converted to megabytes.
                _fixes.ForEach(f => { ScanResults.WindowsFilesSize += (f as FileFix).nFileSize; });
                UpdateFlags(3);
            }
            catch (Exception)
            {
                //ignore
            }
        }

    }
}
