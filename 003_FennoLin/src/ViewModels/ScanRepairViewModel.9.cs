/*
 * Tracks a scan as it runs and restores or applies cleaning results. Progress events and batches
 * of fixes are moved onto the UI dispatcher and merged into ErrorItems, one entry per error type.
 * At the same time the file, size and registry counters grow, and each fix is added to `_fixes`.
 * The two SetScanResults overloads rebuild `_fixes` and `Errors` from leftover-file entries and
 * call UpdateFlags(3). The overload that takes a list also regroups the junk files, empties the
 * other result groups, sets the sizes and starts cleaning. The rest are bindable properties for
 * progress, counts and tile opacity, plus the tab-switch and cancel commands.
 */
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Services;
using Services.AppScanner;
using Services.Controls;
using Services.Definitions;
using Services.Events;
using Services.Interfaces;
using Services.Java;
using Services.Models;
using Services.SoftwareUpdater;
using Services.Translation;
using Services.Uninstaller;
using Services.Updater;
using Services.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Subjects;
using System.Security.AccessControl;
using System.Text;
using System.Web;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using FennoLin.Interfaces.ViewModels;
using Services.BHO;
using FennoLin.ViewModels.AppScanner;
using FennoLin.Views;
using ILogger = Services.Interfaces.ILogger;
using NotificationType = Services.NotificationType;
using RegistryUtils = Services.Utils.RegistryUtils;
using FennoLin.Window;

namespace FennoLin.ViewModels
{
    partial class ScanRepairViewModel : BindableBase, IScanRepairViewModel
    {
        #region Scan results

        /// <summary>
        /// Handler for app-scanner progress, switched on the event type. ScanArea puts the event's
        /// Application into CurrentlyScannedCategory and its ScanArea into CurrentlyScannedItem.
        /// Progress replaces AppsScanProgress. Both error cases add the batch to `_fixes` and
        /// forward non-empty batches for grouping. Any other event type is ignored.
        /// </summary>
        private void AppScanProgressUpdated(object sender, AppScanProgressEventArgs e)
        {
            switch (e.Type)
            {
                case AppScanProgressEventTpye.ScanArea:
                    CurrentlyScannedCategory = e.Application;
                    CurrentlyScannedItem = e.ScanArea;
                    break;
                case AppScanProgressEventTpye.Progress:
                    AppsScanProgress = e.Progress;
                    break;
                // A file batch counts toward both FileCount and TotalObjectsScanned, one per fix,
                // whatever nFilesNumber each fix holds.
                case AppScanProgressEventTpye.FileErrors:
                    FileCount += (uint)e.Errors.Count;
                    TotalObjectsScanned += (uint)e.Errors.Count;
                    // Bytes are summed over the batch and converted to megabytes. Entries that are
                    // not FileFix, or have no size, count as 0. Example: two fixes of 524288 bytes
                    // add (524288 + 524288) / 1048576 = 1.0 MB.
                    TotalFileSize += e.Errors.Sum(f => (double)((f as FileFix)?.nFileSize ?? 0UL)) / (1024.0 * 1024.0);
                    // The guard is needed because OnErrorItemFound reads the first element of the
                    // batch, and First() throws on an empty sequence.
                    if (e.Errors.Count > 0)
                        OnErrorItemFound(e.Errors);
                    // Every fix from the scan is kept in `_fixes`, whatever its type; the
                    // SetScanResults overloads clear this list later and refill it.
                    _fixes.AddRange(e.Errors);
                    break;
                case AppScanProgressEventTpye.RegistryErrors:
                    // Registry batches raise only LiveRegistryErrors; FileCount,
                    // TotalObjectsScanned and TotalFileSize stay unchanged.
                    LiveRegistryErrors += (uint)e.Errors.Count;
                    if (e.Errors.Count > 0)
                        OnErrorItemFound(e.Errors);
                    _fixes.AddRange(e.Errors);
                    break;
            }
        }

        /// <summary>
        /// True when at least one app-scan setting is selected; an empty AppScanSettings gives
        /// false.
        /// </summary>
        private bool IsAnyAppsScanSettingsEnabled()
        {
            return AppScanSettings.Any(a => a.IsSelected);
        }

        private IDisposable SubscribeToErrorSource(IErrorSource errorSource)
        {
            // Every batch the source pushes goes unfiltered to OnErrorItemFound. The caller owns
            // the returned IDisposable and must dispose it to stop receiving batches.
            return errorSource.Subscribe(Observer.Create<IEnumerable<IFix>>(errors => OnErrorItemFound(errors)));
        }

        private void OnErrorItemFound(IEnumerable<IFix> errors)
        {
            // The work is queued on the UI dispatcher at Background priority and this method
            // returns at once. ErrorItems is therefore changed only on the UI thread, and the
            // batch is enumerated later, when the queued action runs.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(() =>
            {
                // The first element alone decides how the batch is handled, and the whole batch is
                // then cast to that type. So each batch must hold only FileFix or only RegistryFix
                // items. A batch whose first item is neither type is dropped.
                var firstError = errors.First();
                if (firstError is FileFix)
                {
                    OnFileErrorItemFound(errors.Cast<FileFix>());
                }
                else if (firstError is RegistryFix)
                {
                    OnRegistryErrorItemFound(errors.Cast<RegistryFix>());
                }
            }));
        }

        /// <summary>
        /// Merges file fixes into ErrorItems, one entry per ErrorType. Each fix's count and size
        /// come from CreateErrorItemFromFileError. Each fix is also forwarded to
        /// `_scanResults.OnError`, which registry fixes are not.
        /// </summary>
        private void OnFileErrorItemFound(IEnumerable<FileFix> newErrors)
        {
            foreach (var newError in newErrors)
            {
                // The lookup matches on ErrorType only, so two fixes that share an ErrorType but
                // differ in FixType go into the first matching entry.
                var existingItem = ErrorItems.FirstOrDefault(errorItem => errorItem.ErrorType == newError.ErrorType);
                var newItem = CreateErrorItemFromFileError(newError);
                if (existingItem != null)
                {
                    // The counts add up. Example: an entry holding Count 3 and ByteSize 1000 meets
                    // a fix with nFilesNumber 2 and nFileSize 500, and becomes Count 5 and
                    // ByteSize 1500.
                    existingItem.Count += newItem.Count;
                    existingItem.ByteSize += newItem.ByteSize;
                }
                else
                {
                    // A fresh ErrorItemInfo is added, taking newItem's Count and ByteSize, rather
                    // than newItem itself.
                    ErrorItems.Add(new ErrorItemInfo(newError.FixType, newError.ErrorType) { Count = newItem.Count, ByteSize = newItem.ByteSize });
                }
                _scanResults.OnError(newError);
            }
        }

        /// <summary>
        /// The registry counterpart of OnFileErrorItemFound. Each fix counts as exactly one item,
        /// no byte size is tracked, and nothing is forwarded to `_scanResults`.
        /// </summary>
        private void OnRegistryErrorItemFound(IEnumerable<RegistryFix> newErrors)
        {
            foreach (var newError in newErrors)
            {
                var existingItem = ErrorItems.FirstOrDefault(errorItem => errorItem.ErrorType == newError.ErrorType);
                if (existingItem != null)
                {
                    existingItem.Count += 1;
                }
                else
                {
                    ErrorItems.Add(new ErrorItemInfo(newError.FixType, newError.ErrorType) { Count = 1 });
                }
            }
        }

        private static ErrorItemInfo CreateErrorItemFromFileError(FileFix error)
        {
            // An empty-folders fix counts as one item with no byte size, whatever its nFilesNumber
            // or nFileSize hold.
            if (error.ErrorType == ErrorTypes.EmptyFolders)
                return new ErrorItemInfo(error.FixType, error.ErrorType) { Count = 1 };

            // Every other type takes its item count from nFilesNumber and its size from nFileSize.
            return new ErrorItemInfo(error.FixType, error.ErrorType) { Count = error.nFilesNumber, ByteSize = error.nFileSize };
        }

        private static FileFix CreateLeftoverFileFix(FileErrorItem err)
        {
            // Every leftover entry becomes a LeftoverFiles fix with a file count of 1 and a size
            // of TotalSize. So the item totals equal the number of entries, and the size totals
            // equal the sum of TotalSize.
            return new FileFix(ErrorTypes.LeftoverFiles, err.FileName, err.FolderName, "Leftover File", "", 1u, err.TotalSize, false);
        }

        /// <summary>
        /// Restores results from EncodedLeftoverFiles, which holds Base64 text wrapping UTF-8 JSON
        /// for a list of FileErrorItem. It does nothing when that text is null or empty.
        /// </summary>
        public void SetScanResults()
        {
            if (string.IsNullOrEmpty(EncodedLeftoverFiles))
                return;

            // Any exception is swallowed. Bad Base64 or bad JSON throws before `_fixes` is
            // cleared, which leaves the earlier results in place.
            try
            {
                var json = Encoding.UTF8.GetString(Convert.FromBase64String(EncodedLeftoverFiles));
                var leftoverFiles = JsonConvert.DeserializeObject<List<FileErrorItem>>(json);

                _fixes.Clear();
                _fixes.AddRange(leftoverFiles.Select(CreateLeftoverFileFix).ToList());
                // Errors is rebuilt from the new `_fixes`, so this step must follow the refill.
                Errors = ErrorModel.Create(_fixes);
                TotalObjectsScanned = (uint)_fixes.Count;
                FileCount = (uint)_fixes.Count;
                // WindowsFilesSize grows by each fix's size but is never reset here, so repeated
                // calls keep adding. The cast holds because every entry was just made by
                // CreateLeftoverFileFix.
                _fixes.ForEach(f => ScanResults.WindowsFilesSize += (f as FileFix).nFileSize);
                UpdateFlags(3);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Loads a given list of leftover files as the only results and starts cleaning them
        /// straight away. It records whether the clean comes from the uninstaller and sets a
        /// shred-type override. It then rebuilds every result collection and the sizes before it
        /// executes StartCleaningCommand.
        /// </summary>
        public void SetScanResults(List<FileErrorItem> fileFixes, bool moveToBin, ShredType shredType, bool isUninstaller)
        {
            IsUninstallerClean = isUninstaller;
            // The flag and the value are set together, so the override counts as active and
            // carries the chosen shred type.
            overrideShredType = true;
            shredTypeOverride = shredType;

            _fixes.Clear();
            _fixes.AddRange(fileFixes.Select(CreateLeftoverFileFix).ToList());
            Errors = ErrorModel.Create(_fixes);

            uint errorsCount = 0;
            // A FileFix adds its nFilesNumber and any other fix adds 1. Since every leftover fix
            // carries a count of 1, four entries give TotalErrorsFound = 4.
            _fixes.ForEach(f =>
            {
                var fileFix = f as FileFix;
                if (fileFix != null)
                    errorsCount += fileFix.nFilesNumber;
                else
                    errorsCount++;
            });
            TotalErrorsFound = (int)errorsCount;

            // Takes the items of the Files groups whose category does not contain "tracking" in
            // any letter case, and flattens them into one list.
            var junkFileItems = Errors
                .Where(e => e.FixType == FixTypes.Files && !e.Category.ToLower().Contains("tracking"))
                .SelectMany(e => e.Items)
                .ToList();

            // Builds a two-level grouping, first by RootCategory and then by Category, with every
            // level marked ShouldFix. Example: items under root "A" in categories "x" and "y" give
            // one ErrorGroupPlus "A" that holds two ErrorGroups.
            JunkFileErrors = new ObservableCollection<ErrorGroupPlus>(junkFileItems
                .GroupBy(e => e.RootCategory)
                .Select(g => new ErrorGroupPlus
                {
                    Category = g.Key,
                    Items = new ObservableCollection<ErrorGroup>(g.ToList()
                        .GroupBy(g1 => g1.Category)
                        .Select(g2 => new ErrorGroup
                        {
                            Category = g2.Key,
                            Items = new ObservableCollection<IErrorItem>(g2.ToList()),
                            ShouldFix = true
                        })
                        .ToList()),
                    ShouldFix = true
                }));

            // The other result groups are replaced with empty collections, so nothing from an
            // earlier scan stays in them for this clean.
            TrackingCookiesErrors = new ObservableCollection<ErrorGroup>();
            RegistryErrors = new ObservableCollection<ErrorGroup>();
            SpywareErrors = new ObservableCollection<ErrorGroup>();
            SoftwareUpdaterErrors = new ObservableCollection<ErrorGroup>();
            RegistryFragmentsErrors = new ObservableCollection<ErrorGroup>();

            TotalObjectsScanned = (uint)_fixes.Count;
            FileCount = (uint)_fixes.Count;
            // ApplicationFileSize is zeroed before the sum, so repeated calls do not add up.
            // JunkFilesSize then copies the same total.
            ScanResults.ApplicationFileSize = 0;
            _fixes.ForEach(f => ScanResults.ApplicationFileSize += (f as FileFix).nFileSize);
            ScanResults.JunkFilesSize = ScanResults.ApplicationFileSize;
            UpdateFlags(3);
            // Raised once, after all the size fields are set.
            ScanResults.NotifyPropertyChanged();
            // Cleaning starts as the last step, so every collection and size above is in place
            // first. CanExecute is not consulted before Execute.
            StartCleaningCommand.Execute(null);
        }

        #endregion

        #region Fields

        // Select error tab command
        private DelegateCommand _setMainUITabCmd;
        private DelegateCommand _setContactUITabCmd;

        public ICommand SelectMainUIErrorTab
        {
            // The command is created on first access and cached in its field. Its CanExecute
            // always returns true.
            get { return _setMainUITabCmd ?? (_setMainUITabCmd = new DelegateCommand(SetMainUITab, CanSwitchTabScanning)); }
        }

        /// <summary>
        /// Picks the view for the main tab. After a completed scan it uses UpdateFlags(3), the same
        /// value the SetScanResults methods use. Otherwise it uses UpdateFlags(1) when
        /// IsStepsTabEnabled and UpdateFlags(2) when not.
        /// </summary>
        private void SetMainUITab()
        {
            if (IsScanningCompleted)
                UpdateFlags(3);
            else
            {
                if (IsStepsTabEnabled)
                {
                    UpdateFlags(1);
                }
                else
                {
                    UpdateFlags(2);
                }
            }
        }

        private bool CanSwitchTabScanning()
        {
            return true;
        }

        public ICommand SelectContactUITab
        {
            // Cached in the same way as SelectMainUIErrorTab, and it is always executable.
            get { return _setContactUITabCmd ?? (_setContactUITabCmd = new DelegateCommand(SetContactUITab, CanSwitchTabContact)); }
        }

        /// <summary>
        /// Calls UpdateFlags(6) only when the scan is completed; before that, running the command
        /// changes nothing.
        /// </summary>
        private void SetContactUITab()
        {
            if (IsScanningCompleted)
                UpdateFlags(6);
        }

        private bool CanSwitchTabContact()
        {
            return true;
        }
        #region Stats fields
        private ulong totalJunkCleaned;

        /// <summary>
        /// Raises a change only when the new value differs, as SetProperty does for every property
        /// here that uses it.
        /// </summary>
        public ulong TotalJunkCleaned
        {
            get { return totalJunkCleaned; }
            set { SetProperty(ref totalJunkCleaned, value); }
        }

        private int totalRegIssuesCleaned;

        public int TotalRegIssuesCleaned
        {
            get { return totalRegIssuesCleaned; }
            set { SetProperty(ref totalRegIssuesCleaned, value); }
        }
        #endregion Stats fields

        #region Settings fields

        private bool isAutoScan;

        public bool IsAutoScan
        {
            get { return isAutoScan; }
            set { SetProperty(ref isAutoScan, value); }
        }

        private bool isAutoClean;

        public bool IsAutoClean
        {
            get { return isAutoClean; }
            set { SetProperty(ref isAutoClean, value); }
        }

        private bool isAutoScanPopup;

        public bool IsAutoScanPopup
        {
            get { return isAutoScanPopup; }
            set { SetProperty(ref isAutoScanPopup, value); }
        }

        private bool showNewVersionPopupAfterScan;

        public bool ShowNewVersionPopupAfterScan
        {
            get { return showNewVersionPopupAfterScan; }
            set { SetProperty(ref showNewVersionPopupAfterScan, value); }
        }

        #endregion

        /// <summary>
        /// True if the tab for initiating a scan is enabled. 
        /// </summary>
        private bool _isScanTabEnabled;
        /// <summary>
        /// Only this class can change it; views only read it.
        /// </summary>
        public bool IsScanTabEnabled
        {
            get { return _isScanTabEnabled; }
            private set { SetProperty(ref _isScanTabEnabled, value); }
        }


        /// <summary>
        /// True if a scan has been completed. 
        /// </summary>
        public bool IsScanningCompleted
        {
            get { return _isScanningCompleted; }
            set { SetProperty(ref _isScanningCompleted, value); }
        }

        /// <summary>
        /// True if a scan is in progress. 
        /// </summary>
        public bool IsScanningInProgress
        {
            get { return _isScanningInProgress; }
            private set { SetProperty(ref _isScanningInProgress, value); }
        }

        /// <summary>
        /// True if fixing is completed. 
        /// </summary>
        public bool IsFixingCompleted
        {
            get { return _isFixingCompleted; }
            private set { SetProperty(ref _isFixingCompleted, value); }
        }


        /// <summary>
        /// Total size in MB of the files found while scanning. 
        /// </summary>
        public double TotalFileSize
        {
            get { return _totalFileSize; }
            private set { SetProperty(ref _totalFileSize, value); }
        }


        /// <summary>
        /// Total number of items detected after a scan. 
        /// </summary>
        public uint ErrorCount
        {
            get { return _errorCount; }
            private set { SetProperty(ref _errorCount, value); }
        }


        /// <summary>
        /// Total number of files when scanning. 
        /// </summary>
        public uint FileCount
        {
            get { return _fileCount; }
            private set { SetProperty(ref _fileCount, value); }
        }

        /// <summary>
        /// Progress of the files scan. Between min (0) and max value, including. 
        /// </summary>
        public float ScanProgress
        {
            get { return _scanProgress; }
            private set { SetProperty(ref _scanProgress, value); }
        }

        /// <summary>
        /// Files scan progress
        /// </summary>
        public float FileScanProgress
        {
            get { return _fileScanProgress; }
            // Stores the value and raises changes for the two derived totals, which have no
            // backing fields and must be refreshed whenever any part changes. The same pattern
            // applies to the registry, spyware and apps progress setters.
            set
            {
                _fileScanProgress = value;
                OnPropertyChanged(() => TotalScanProgress);
                OnPropertyChanged(() => TotalScanProgressPercent);
            }
        }

        /// <summary>
        /// Registry scan progress
        /// </summary>
        public float RegistryScanProgress
        {
            get { return _registryScanProgress; }
            set
            {
                _registryScanProgress = value;
                OnPropertyChanged(() => TotalScanProgress);
                OnPropertyChanged(() => TotalScanProgressPercent);
            }
        }

        /// <summary>
        /// Spyware scan progress
        /// </summary>
        public float SpywareScanProgress
        {
            get { return _spywareScanProgress; }
            set
            {
                _spywareScanProgress = value;
                OnPropertyChanged(() => TotalScanProgress);
                OnPropertyChanged(() => TotalScanProgressPercent);
            }
        }

        /// <summary>
        /// Returns total progress of all scanning progress for the complete scan. 
        /// </summary>
        public float TotalScanProgress
        {
            // The sum of the six progress parts. ProgressMaxValue is meant to be the largest value
            // this sum can reach.
            get { return FileScanProgress + RegistryScanProgress + SpywareScanProgress + AppsScanProgress + AppUpdatesProgress + DefragScanProgress; }
        }
        public float TotalScanProgressPercent
        {
            // Example: with ProgressMaxValue at 600, a total of 150 gives 25. A total of 600 or
            // more is held at 100. A maximum of 0 or less gives 0 and avoids a division by zero.
            get { return ProgressMaxValue > 0f ? TotalScanProgress >= ProgressMaxValue ? 100 :(TotalScanProgress / ProgressMaxValue) * 100 : 0f; }
        }
        /// <summary>
        /// Max value of the total scan progress
        /// </summary>
        public float ProgressMaxValue { get; set; }

        /// <summary>
        /// Apps revision progress
        /// </summary>
        public float AppsScanProgress
        {
            get { return _appsScanProgress; }
            set
            {
                _appsScanProgress = value;
                OnPropertyChanged(() => TotalScanProgress);
                OnPropertyChanged(() => TotalScanProgressPercent);
            }
        }

        /// <summary>
        /// Defragmentation progress
        /// </summary>
        public float DefragScanProgress
        {
            get { return _defragScanProgress; }
            set
            {
                // SetProperty raises this property's change only if the value differs, but both
                // totals are always refreshed.
                SetProperty(ref _defragScanProgress, value);
                OnPropertyChanged(() => TotalScanProgress);
                OnPropertyChanged(() => TotalScanProgressPercent);
            }
        }

        /// <summary>
        /// Progress of updates
        /// </summary>
        public float AppUpdatesProgress
        {
            get { return _appUpdatesProgress; }
            set
            {
                SetProperty(ref _appUpdatesProgress, value);
                OnPropertyChanged(() => TotalScanProgress);
                OnPropertyChanged(() => TotalScanProgressPercent);
            }
        }

        /// <summary>
        /// Returns the total number of registry keys scanned. uint, since value will always be positive. 
        /// </summary>
        public uint ScannedKeys
        {
            get { return _scannedKeys; }
            private set { SetProperty(ref _scannedKeys, value); }
        }

        /// <summary>
        /// Returns the total number of files scanned. 
        /// </summary>
        public int ScannedFiles
        {
            get { return _scannedFiles; }
            private set { SetProperty(ref _scannedFiles, value); }
        }

        /// <summary>
        /// Returns the applicationname of the aplication currently being scanned. 
        /// </summary>
        public string CurrentlyScannedCategory
        {
            get { return _currentlyScannedCategory; }
            private set { SetProperty(ref _currentlyScannedCategory, value); }
        }

        /// <summary>
        /// Returns name of the area currently being scanned. 
        /// </summary>
        public string CurrentlyScannedItem
        {
            get { return _currentlyScannedItem; }
            private set { SetProperty(ref _currentlyScannedItem, value); }
        }

        /// <summary>
        /// Returns the applicationname scanned, but where issues deteceted are being fixed in. 
        /// </summary>
        public string CurrentlyFixedCategory
        {
            get { return _currentlyFixedCategory; }
            private set { SetProperty(ref _currentlyFixedCategory, value); }
        }

        /// <summary>
        /// Progress of the cleaning for all categories. 
        /// </summary>
        public string FixStatus
        {
            get { return _fixStatus; }
            private set { SetProperty(ref _fixStatus, value); }
        }

        /// <summary>
        /// Progress of fixing issues. 
        /// </summary>
        public double FixProgress
        {
            get { return _fixProgress; }
            private set { SetProperty(ref _fixProgress, value); }
        }

        /// <summary>
        /// Progress of fixing extra process for defrag
        /// </summary>
        public double DefragFixExtra
        {
            get { return _defragFixExtra; }
            private set { SetProperty(ref _defragFixExtra, value); }
        }

        /// <summary>
        /// Progress of fixing updates
        /// </summary>
        public double UpdateFixExtra
        {
            get { return _updateFixExtra; }
            private set { SetProperty(ref _updateFixExtra, value); }
        }

        public double UpdateFixStep
        {
            get { return _updateFixStep; }
            private set { SetProperty(ref _updateFixStep, value); }
        }

        public string FixStep
        {
            get { return _fixStep; }
            set { SetProperty(ref _fixStep, value); }
        }

        public string FixTitle
        {
            get { return _fixTitle; }
            set { SetProperty(ref _fixTitle, value); }
        }

        public string CurrentlyUpdatingApp
        {
            get { return _currentlyUpdatingApp; }
            set { SetProperty(ref _currentlyUpdatingApp, value); }
        }

        /// <summary>
        /// Returns the total number of items fixed for the current category. 
        /// </summary>
        public uint FixedItems
        {
            get { return _fixedItems; }
            private set { SetProperty(ref _fixedItems, value); }
        }

        /// <summary>
        /// Number of active registry items detected. 
        /// </summary>
        public uint LiveRegistryErrors
        {
            get { return _liveRegistryErrors; }
            private set { SetProperty(ref _liveRegistryErrors, value); }
        }


        /// <summary>
        /// Number of active spyware items detected. 
        /// </summary>
        public uint LiveSpywareErrors
        {
            get { return _liveSpywareErrors; }
            private set { SetProperty(ref _liveSpywareErrors, value); }
        }


        /// <summary>
        /// Number of active Tracking Cookies errors.
        /// </summary>
        public uint LiveTrackingCookiesErrors
        {
            get
            {
                // Computed from the file and registry counters. Each of those two setters raises a
                // change for this total as well.
                return _registryTrackingCookies + _filesTrackingCookies;
            }
        }


        public uint FilesTrackingCookies
        {
            get { return _filesTrackingCookies; }
            set { SetProperty(ref _filesTrackingCookies, value); OnPropertyChanged(() => LiveTrackingCookiesErrors); }
        }


        public uint RegistryTrackingCookies
        {
            get { return _registryTrackingCookies; }
            set { SetProperty(ref _registryTrackingCookies, value); OnPropertyChanged(() => LiveTrackingCookiesErrors); }
        }


        /// <summary>
        /// Number of files and registry entries scanned. 
        /// </summary>
        public uint TotalObjectsScanned
        {
            get { return _totalObjectsScanned; }
            private set { SetProperty(ref _totalObjectsScanned, value); }
        }



        /// <summary>
        /// Number of Windows Files    items detected. 
        /// </summary>
        public uint LiveWindowsFilesErrors
        {
            get { return _liveWindowsFilesErrors; }
            private set { SetProperty(ref _liveWindowsFilesErrors, value); }
        }


        /// <summary>
        /// Number of Windows Explorer items detected. 
        /// </summary>
        public uint LiveWindowsExplorerErrors
        {
            get { return _liveWindowsExplorerErrors; }
            private set { SetProperty(ref _liveWindowsExplorerErrors, value); }
        }

        /// <summary>
        /// Number of internet explorer items detected. 
        /// </summary>
        public uint LiveInternetExplorerErrors
        {
            get { return _liveInternetExplorerErrors; }
            private set { SetProperty(ref _liveInternetExplorerErrors, value); }
        }


        /// <summary>
        /// Number of Chrome items detected. 
        /// </summary>
        public uint LiveChromeErrors
        {
            get { return _liveChromeErrors; }
            private set { SetProperty(ref _liveChromeErrors, value); }
        }

        /// <summary>
        /// Number of Firefox items detected. 
        /// </summary>
        public uint LiveFirefoxErrors
        {
            get { return _liveFirefoxErrors; }
            private set { SetProperty(ref _liveFirefoxErrors, value); }
        }

        /// <summary>
        /// Number of Opera items detected.
        /// </summary>
        public uint LiveOperaErrors
        {
            get { return _liveOperaErrors; }
            private set { SetProperty(ref _liveOperaErrors, value); }
        }


        /// <summary>
        /// Number of Edge items detected. 
        /// </summary>
        public uint LiveEdgeErrors
        {
            get { return _liveEdgeErrors; }
            private set { SetProperty(ref _liveEdgeErrors, value); }
        }

        #region System Boost

        private string _hddSize;
        public string HDDSize { get => _hddSize; set => SetProperty(ref _hddSize, value); }
        
        private string _processorSize;
        public string ProcessorSize { get => _processorSize; set => SetProperty(ref _processorSize, value); }

        private string ramSize;
        public string RamSize { get => ramSize; set => SetProperty(ref ramSize, value); }



        public bool AutoCloseBrowsers
        {
            // Read from the registry on every get, with no backing field. The setter writes the
            // registry first and then raises a change by name.
            get => RegistryUtils.GetRegistrySettingValue(_autoCloseBrowsersKey, true, true);
            set
            {
                RegistryUtils.SetRegistrySettingValue(_autoCloseBrowsersKey, value);
                base.OnPropertyChanged("AutoCloseBrowsers");
            }
        }

        /// <summary>
        /// Opens a fixed information dialog that explains the browser-closing option. The dialog's
        /// result is not used.
        /// </summary>
        public DelegateCommand ShowAutCloseBrowserInfo { get; private set; }
        private void ExecuteShowAutCloseBrowserInfo()
        {
            FennolinMessageBox.ShowDialog("Browser Cleaning", "Automatically close browsers",
                "Checking this option will close all open browsers before cleaning them.", FennoLinMessageBoxType.OK,
                "OK", false, false, "", null, 600, 265, TextAlignment.Center, "Cancel", null);
        }
        private bool CanExecuteShowAutCloseBrowserInfo()
        {
            return true;
        }
        #endregion

        #region Scan and Fix commands

        public ICommand CancelScanningCommand
        {
            get
            {
                // Created once. ObservesProperty makes Prism re-query CanExecute each time
                // IsScanningCompleted raises a change.
                return _cancelScanningCmd ?? (_cancelScanningCmd = new DelegateCommand(ExecuteCancelScanning, CanExecuteCancelScanning).ObservesProperty(() => IsScanningCompleted));
            }
        }

        void ExecuteCancelScanning()
        {
            // Guards direct calls as well as command use. It throws when no scan token source
            // exists.
            if (!CanExecuteCancelScanning()) throw new InvalidOperationException();
            // Only signals cancellation. The token source is neither disposed nor cleared here, so
            // CanExecute stays true until the field is changed elsewhere.
            _ctsScan.Cancel();
        }

        bool CanExecuteCancelScanning()
        {
            // True whenever a token source is held, whether or not it has already been cancelled.
            return _ctsScan != null;
        }
        #endregion

        #region Cleaning logic UI ...

        /// <summary>
        /// Progress text shown while cleaning
        /// </summary>
        public string CleanProgressText
        {
            get { return _cleanProgressText; }
            set { SetProperty(ref _cleanProgressText, value); }
        }

        /// <summary>
        /// Number of updates found
        /// </summary>
        public int AvailableUpdates
        {
            get { return _availableUpdates; }
            set { SetProperty(ref _availableUpdates, value); }
        }

        /// <summary>
        /// Number of registry fragments found
        /// </summary>
        public int RegistryFragments
        {
            get { return _registryFragments; }
            set { SetProperty(ref _registryFragments, value); }
        }

        /// <summary>
        /// True when registry issues scan is running
        /// </summary>
        public bool IsRegistryIssuesScanRunning
        {
            get { return _isRegistryIssuesScanRunning; }
            set { SetProperty(ref _isRegistryIssuesScanRunning, value); }
        }

        /// <summary>
        /// True if registry fragments scan is running
        /// </summary>
        public bool IsRegistryFragmentsScanRunning
        {
            get { return _isRegistryFragmentsScanRunning; }
            set { SetProperty(ref _isRegistryFragmentsScanRunning, value); }
        }

        /// <summary>
        /// True when junk files scan is running
        /// </summary>
        public bool IsJunkFilesScanRunning
        {
            get { return _isJunkFilesScanScanRunning; }
            set { SetProperty(ref _isJunkFilesScanScanRunning, value); }
        }

        /// <summary>
        /// True when spyware scan is running
        /// </summary>
        public bool IsSpywareScanRunning
        {
            get { return _isSpywareScanRunning; }
            set { SetProperty(ref _isSpywareScanRunning, value); }
        }

        /// <summary>
        /// True when Software Updater scan is running
        /// </summary>
        public bool IsSoftwareUpdaterScanRunning
        {
            get { return _isSoftwareUpdaterScanRunning; }
            set { SetProperty(ref _isSoftwareUpdaterScanRunning, value); }
        }

        /// <summary>
        /// True when Tracking Cookies scan is running
        /// </summary>
        public bool IsTrackingCookiesScanRunning
        {
            get { return _isTrackingCookiesScanRunning; }
            set { SetProperty(ref _isTrackingCookiesScanRunning, value); }
        }

        /// <summary>
        /// Opacity of the Tracking Cookies tiles
        /// </summary>
        public double TrackingCookiesOpacity
        {
            // The tile opacities are plain values set from outside. Their setters raise a change
            // only when the value differs.
            get { return _trackingCookiesOpacity; }
            set { SetProperty(ref _trackingCookiesOpacity, value); }
        }

        /// <summary>
        /// Opacity of the registry issues tiles
        /// </summary>
        public double RegistryIssuesOpacity
        {
            get { return _registryIssuesOpacity; }
            set { SetProperty(ref _registryIssuesOpacity, value); }
        }

        /// <summary>
        /// Opacity of the registry fragments tiles
        /// </summary>
        public double RegistryFragmentsOpacity
        {
            get { return _registryFragmentsOpacity; }
            set { SetProperty(ref _registryFragmentsOpacity, value); }
        }

        /// <summary>
        /// Opacity of the junk files tiles
        /// </summary>
        public double JunkFilesOpacity
        {
            get { return _junkFilesOpacity; }
            set { SetProperty(ref _junkFilesOpacity, value); }
        }

        /// <summary>
        /// Opacity of the spyware tiles
        /// </summary>
        public double SpywareOpacity
        {
            get { return _spywareOpacity; }
            set { SetProperty(ref _spywareOpacity, value); }
        }

        /// <summary>
        /// Opacity of the software updater tiles
        /// </summary>
        public double SoftwareUpdaterOpacity
        {
            get { return _softwareUpdaterOpacity; }
            set { SetProperty(ref _softwareUpdaterOpacity, value); }
        }

        #endregion


        #endregion
    }
}
