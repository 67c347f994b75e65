/*
 * Runs the repair pass on a background task, pushes each fixer progress report into bindable
 * view-model state, and flips IsFixingCompleted on the UI thread when the pass ends. Progress
 * reports arrive through an observer on the fixer, so locked-file lists, cleaned-junk bytes and
 * registry counts build up while the repair runs. The small classes below hold per-type error
 * totals and cascade a ShouldFix choice from a category down to its items.
 */
using Prism.Events;
using Prism.Mvvm;
using Services;
using Services.Definitions;
using Services.Interfaces;
using Services.Localization;
using Services.Models;
using Services.SoftwareUpdater;
using Services.Utils;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using FennoLin.Events;
using FennoLin.Infrastructure;
using FennoLin.Interfaces.ViewModels;

namespace FennoLin.ViewModels
{
    partial class ScanRepairViewModel : BindableBase, IScanRepairViewModel
    {
        /// <summary>
        /// The returned task is the outer continuation, so it finishes only after IsFixingCompleted
        /// has been queued on the dispatcher, whether the work completed, faulted or was cancelled.
        /// </summary>
        public Task RemoveErrors(IEnumerable<ErrorModel> _errors, CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                try
                {
                    // Both values are captured by the progress observer, so the one-time call
                    // below happens on the first report that arrives after 5000 ms or that is not
                    // about a registry item.
                    bool isBrowserOpened = false;
                    Stopwatch openBrowserStopwatch = new Stopwatch();

                    // OrderBy is a stable sort, so items sharing a FixType keep their incoming
                    // order; ToList also freezes the sequence so it is not re-enumerated later.
                    _errors = _errors.OrderBy(e => e.FixType).ToList();
                    var subscriptionUtils = new SubscriptionUtils();
                    CleanProgressText = $"Cleaning progress: {FixProgress} % ({FixedItems} of {ErrorCount} items cleaned)";

                    List<ErrorModel> preferredOrder = new List<ErrorModel>();
                    string defaultBrowser = RegistryUtils.GetDefaultBrowser();

                    // Errors whose MachineErrorType name, lowercased, contains the default browser
                    // string go first; the rest are appended in FixType order, skipping any
                    // already present.
                    preferredOrder = _errors.Where(e => e.MachineErrorType.ToString().ToLower().Contains(defaultBrowser)).ToList();

                    if (preferredOrder.Count != 0)
                    {
                        foreach (var err in _errors)
                        {
                            if (!preferredOrder.Contains(err))
                            {
                                preferredOrder.Add(err);
                            }
                        }
                    }
                    else
                    {
                        preferredOrder = _errors.ToList();
                    }

                    // Get fixer adapter.
                    var errorFixer = _errorFixerFactory();

                    // The observer runs for every progress report from the fixer and is the only
                    // place where the running totals and the locked-file list change during a
                    // repair.
                    errorFixer.Subscribe(Observer.Create<ErrorFixProgressStatus>(status =>
                    {
                        if (!isBrowserOpened)
                        {
                            if (openBrowserStopwatch.ElapsedMilliseconds > 5000 || !(status.ErrorItem is RegistryErrorItem))
                            {
                                openBrowserStopwatch.Stop();
                                isBrowserOpened = true;
                                subscriptionUtils.getRegistrationStatus("", false);
                            }
                        }

                        CurrentlyFixedCategory = status.CurrentlyFixedCategory;
                        // Scales the fixer's 0–100 value into the share left after DefragFixExtra
                        // and UpdateFixExtra; for example, a report of 50 with extras totalling 10
                        // gives 50 / 100 × 90 = 45.
                        FixProgress = status.FixProgress / 100d * (100d - DefragFixExtra - UpdateFixExtra);
                        Console.WriteLine(String.Format($"*** FixProgress: {FixProgress}"));
                        FixedItems = status.FixedItems;
                        ErrorCount = status.ErrorCount;

                        if (status.ErrorItem != null)
                        {
                            // A locked item adds to the locked totals and never to
                            // TotalJunkCleaned; only unlocked items marked ShouldFix count as
                            // cleaned.
                            if (status.ErrorItem.LockedOnClean)
                            {
                                if (status.ErrorItem is FileErrorItem)
                                {
                                    FileErrorItem fei = (status.ErrorItem as FileErrorItem);
                                    // With no per-file list, the whole item counts as locked:
                                    // TotalSize is added and a FileInfo for FileName is listed;
                                    // otherwise only the listed files' lengths are summed.
                                    if (fei.LockedFiles.Count == 0)
                                    {
                                        LockedFilesSize += fei.TotalSize;
                                        ShowLockedFilesDetails = true;
                                        try
                                        {
                                            // The add is posted to the application dispatcher
                                            // rather than run on this worker thread; the size and
                                            // flag above are already updated before it executes.
                                            System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                                            {
                                                LockedFiles.Add(new FileInfo(fei.FileName));
                                            }));
                                        }
                                        catch (Exception) { }

                                    }
                                    else
                                    {
                                        LockedFilesSize += (ulong)(fei.LockedFiles.Select(f => f.Length).Sum());
                                        ShowLockedFilesDetails = true;
                                        try
                                        {
                                            System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                                            {
                                                fei.LockedFiles.ForEach(f => LockedFiles.Add(f));
                                            }));
                                        }
                                        catch (Exception) { }
                                    }

                                }
                                // Reading fi.Length can throw, for example if the file no longer
                                // exists, and the catch then skips both the size and the flag,
                                // though the add may already be queued.
                                if (status.ErrorItem is FileSpywareErrorItem)
                                {
                                    FileSpywareErrorItem fei = (status.ErrorItem as FileSpywareErrorItem);
                                    try
                                    {
                                        FileInfo fi = new FileInfo(fei.Path);
                                        System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                                        {
                                            LockedFiles.Add(fi);
                                        }));//FileInfo's latency can be high (file resides on a network drive that is disconnected for example)
                                        LockedFilesSize += (ulong)fi.Length;
                                        ShowLockedFilesDetails = true;
                                    }
                                    catch (Exception) { }
                                }

                            }
                            else if (status.ErrorItem.ShouldFix)
                            {
                                if (status.ErrorItem is FileErrorItem)
                                {
                                    TotalJunkCleaned += (status.ErrorItem as FileErrorItem).TotalSize;
                                }
                                if (status.ErrorItem is FileSpywareErrorItem)
                                {
                                    TotalJunkCleaned += (status.ErrorItem as FileSpywareErrorItem).Size;
                                }
                                if (status.ErrorItem is RegistryErrorItem)
                                {
                                    TotalRegIssuesCleaned++;
                                }
                            }
                        }

                        CleanProgressText = $"Cleaning progress: {FixProgress} % ({FixedItems} of {ErrorCount} items cleaned)";
                    }));

                    // The stopwatch starts only after the observer is attached, and the 5000 ms
                    // check measures from this point.
                    openBrowserStopwatch.Start();

                    // Wait blocks this worker thread until the repair and both continuations
                    // finish, so the completion steps below never run while fixing is still in
                    // progress.
                    errorFixer.ErrorRepairStart(preferredOrder, _cleanHistroyRepository, cancellationToken)
                        .ContinueWith(t =>
                        {
                            // Only a successful run stores its result, under _lockPerformedFixes;
                            // a faulted or cancelled run leaves _fixResult as it was.
                            if (t.Status == TaskStatus.RanToCompletion)
                                lock (_lockPerformedFixes)
                                { _fixResult = t.Result; }
                            else
                                t.Wait();
                        })
                        .ContinueWith(final =>
                        {
                            final.Wait();
                        })
                        .Wait();

                    // The completion text is set only while the view model is active, but the
                    // progress text and the backup event below are updated either way.
                    if (IsActivated)
                        FixStatus = "Cleaning Complete!";

                    // Forces 100 % in the text even when the scaled FixProgress stopped lower
                    // because of the defrag and update shares.
                    CleanProgressText = $"Cleaning progress: 100 % ({FixedItems} of {ErrorCount} items cleaned)";
                    _eventAggregator.GetEvent<BackupSetsUpdatedEvent>().Publish(true);  // reload BackupPanel: new backup set appears this session

                    openBrowserStopwatch.Stop();
                    openBrowserStopwatch = null;

                }
                catch (AggregateException) { }
                catch (OperationCanceledException errorEx) { }
            }).ContinueWith(t => System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                // Runs through the dispatcher after the task ends for any reason, including the
                // swallowed cancellation and aggregate exceptions.
                IsFixingCompleted = true;
            })));
        }
    }

    /// <summary>
    /// Holds a per-type total for display; FixType and ErrorType are fixed at construction, while
    /// ByteSize and Count raise change notifications when they change.
    /// </summary>
    public class ErrorItemInfo : BindableBase
    {
        /// <summary>
        /// Nullable, so a total with no known size can be kept apart from a size of zero.
        /// </summary>
        private ulong? _byteSize;
        private ulong _count;

        public FixTypes FixType { get; private set; }

        public ErrorTypes ErrorType { get; private set; }

        public ulong? ByteSize
        {
            get
            {
                return _byteSize;
            }
            set
            {
                SetProperty(ref _byteSize, value);
            }
        }

        public ulong Count
        {
            get
            {
                return _count;
            }
            set
            {
                SetProperty(ref _count, value);
            }
        }

        public ErrorItemInfo(FixTypes fixType, ErrorTypes errorType)
        {
            FixType = fixType;
            ErrorType = errorType;
        }
    }

    /// <summary>
    /// Groups error items under one category so that a single check box can select or clear all of
    /// them.
    /// </summary>
    public class ErrorGroup : BindableBase
    {
        public string Category { get; set; }

        private bool shouldFix;


        public System.Collections.ObjectModel.ObservableCollection<IErrorItem> Items { get; set; }
        public bool ShouldFix
        {
            get
            {
                return shouldFix;
            }
            set
            {
                // The group value is stored first, then copied to every item; the getter returns
                // this stored value rather than checking the items, so it can differ from them if
                // items are changed one by one.
                shouldFix = value;
                if (Items != null)
                    foreach (var i in Items)
                    {
                        i.ShouldFix = value;
                    }
                OnPropertyChanged("ShouldFix");
            }
        }
    }

    /// <summary>
    /// A second grouping level over ErrorGroup; it is not BindableBase, so changing ShouldFix here
    /// raises no notification of its own.
    /// </summary>
    public class ErrorGroupPlus
    {
        public string Category { get; set; }

        private bool shouldFix;
       

        public System.Collections.ObjectModel.ObservableCollection<ErrorGroup> Items { get; set; }
        public bool ShouldFix
        {
            get
            {
                return shouldFix;
            }
            set
            {
                shouldFix = value;
                // Each ErrorGroup setter then passes the value on to its own items, so one
                // assignment here reaches every item two levels down.
                if (Items != null)
                    foreach (var i in Items)
                    {
                        i.ShouldFix = value;
                    }
            }
        }
    }
}
