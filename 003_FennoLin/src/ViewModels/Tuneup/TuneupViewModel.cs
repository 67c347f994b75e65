/*
 * Runs the registry analysis and defragmentation and turns its progress events into bindable state
 * for three tabs: options, progress, and result. StartTuneupCommand resets the counters, switches
 * to the progress tab, and runs the defragmenter on a thread-pool thread. Meanwhile,
 * RegistryDefragProgressUpdated fills AnalyzedFiles, the current item text, and both progress
 * values. When the run returns, the fragments of the defragmented files are summed and the result
 * tab is shown, unless CancelTuneupCommand stopped the run, in which case no tab is selected. The
 * static Constants.APP_IDLE flag is cleared for the run and set again at its end or on cancel.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Autofac;
using Microsoft.Practices.ServiceLocation;
using Prism.Commands;
using Prism.Mvvm;
using FennoLin.Infrastructure;
using FennoLin.Interfaces.ViewModels;
using Services;
using Services.Definitions;
using Services.Interfaces.Tuneup;
using Services.Tuneup;
using FennoLin.Utils;
using ILog = Services.Interfaces.ILog;

namespace FennoLin.ViewModels.Tuneup
{
    /// <summary>
    /// View model for tuneup related operations
    /// </summary>
    public class TuneupViewModel : BindableBase, ITuneupViewModel
    {
        #region Members

        private readonly IRegistryDefragmenter _registryDefragmenter;
        private readonly ILog _logger;
        /// <summary>
        /// Starts as true, so StartTuneupCommand can run until this option is switched off.
        /// </summary>
        private bool _isRegistryDefragEnabled = true;
        private readonly IHomeViewModel _homeViewModel;
        private double _analyzeProgress;
        private double _defragProgress;
        private bool _isOptionsTabSelected;
        private bool _isProgressTabSelected;
        private bool _isResultTabSelected;
        private string _currentProgressItem;
        private string _currentFilePath;
        private bool _isDefragCanceled;
        private bool _isDefragStarted;
        /// <summary>
        /// Changed only through the dispatcher by the progress handler, because the events may come
        /// from the thread running the defrag inside Task.Run.
        /// </summary>
        private ObservableCollection<DefragFileInfoViewModel> _analyzedFiles;
        /// <summary>
        /// Sum of fragments over the files marked defragmented, recomputed after each run.
        /// </summary>
        private int _totalFragments;

        #endregion Members

        #region Public Members

        /// <summary>
        /// Parameterized constructor
        /// </summary>
        /// <param name="registryDefragmenter"></param>
        /// <param name="logger"></param>
        /// <param name="homeViewModel"></param>
        public TuneupViewModel(IRegistryDefragmenter registryDefragmenter, ILog logger, IHomeViewModel homeViewModel)
        {
            _logger = logger;
            _registryDefragmenter = registryDefragmenter;
            _homeViewModel = homeViewModel;

            IsOptionsTabSelected = true;
            IsProgressTabSelected = false;
            IsResultTabSelected = false;
            IsDefragCanceled = false;
            AnalyzeProgress = 0;
            DefragProgress = 0;

            AnalyzedFiles = new ObservableCollection<DefragFileInfoViewModel>();
            // Every progress report from the defragmenter reaches this view model through this
            // handler.
            _registryDefragmenter.RegistryDefragProgressUpdated += RegistryDefragProgressUpdated;
        }

        /// <summary>
        /// Registry defrag progress updated event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RegistryDefragProgressUpdated(object sender, RegistryDefragProgressEventArgs e)
        {
            // Scalar properties are set directly on the raising thread, while changes to
            // AnalyzedFiles and its items are posted to the dispatcher.
            switch (e.ProgressType)
            {
                case ProgressType.FileAnalyzed:
                    CurrentProgressItem = "File Analyzed: ";
                    CurrentFilePath = e.FilePath;
                    Application.Current.Dispatcher.BeginInvoke((Action)(() =>  // update gui
                    {
                        // A count of 1 is stored as 0, so an unfragmented file adds nothing to the
                        // total; for example, 1 fragment is stored as 0 and 5 fragments as 5.
                        AnalyzedFiles.Add(new DefragFileInfoViewModel { FilePath = e.FilePath, Fragments = e.FileFragments == 1 ? 0 : e.FileFragments });
                    }));
                    break;

                case ProgressType.FileDefragmenting:
                    CurrentProgressItem = "Defragmenting: ";
                    CurrentFilePath = e.FilePath;
                    break;

                case ProgressType.FileDefragmented:
                    Application.Current.Dispatcher.BeginInvoke((Action)(() =>  // update gui
                    {
                        // Matches by path: the first match is marked, and a path that was never
                        // analyzed is ignored. Posts go through the same dispatcher in order, so
                        // an earlier FileAnalyzed add is already applied here.
                        DefragFileInfoViewModel fileInfo = AnalyzedFiles.Where(f => f.FilePath == e.FilePath).FirstOrDefault();
                        if (fileInfo != null)
                        {
                            fileInfo.IsDefragmented = true;
                        }
                    }));
                    break;

                case ProgressType.AnalyzationProgress:
                    AnalyzeProgress = e.Progress;

                    // The flag flips once analysis progress reaches 99.5 or more (for example,
                    // 99.6 counts and 99.4 does not); only ExecuteStartTuneupCommand resets it.
                    if (e.Progress >= 99.5)
                        IsDefragStarted = true;
                    break;

                case ProgressType.DefragProgress:
                    DefragProgress = e.Progress;
                    break;
            }
        }

        public bool IsRegistryDefragEnabled
        {
            get { return _isRegistryDefragEnabled; }
            set
            {
                SetProperty(ref _isRegistryDefragEnabled, value);
                // The command is created lazily and may still be null; once it exists it has to be
                // told to re-query CanExecute, because nothing observes this property.
                if(_startTuneupCommand != null)
                {
                    _startTuneupCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public double AnalyzeProgress
        {
            get
            {
                return _analyzeProgress;
            }
            set
            {
                SetProperty(ref _analyzeProgress, value);
                // TotalProgress is computed, so its change has to be raised by hand whenever
                // either part changes.
                OnPropertyChanged(() => TotalProgress);
            }
        }

        public double DefragProgress
        {
            get
            {
                return _defragProgress;
            }
            set
            {
                SetProperty(ref _defragProgress, value);
                // Same manual notification as in AnalyzeProgress, for the second half of the
                // average.
                OnPropertyChanged(() => TotalProgress);
            }
        }

        /// <summary>
        /// Average of the two phases; for example, analysis at 100 and defrag at 40 give 70.
        /// </summary>
        public double TotalProgress => (AnalyzeProgress + DefragProgress) / 2;


        public bool IsOptionsTabSelected
        {
            get
            {
                return _isOptionsTabSelected;
            }
            set
            {
                SetProperty(ref _isOptionsTabSelected, value);
            }
        }
        public bool IsProgressTabSelected
        {
            get
            {
                return _isProgressTabSelected;
            }
            set
            {
                SetProperty(ref _isProgressTabSelected, value);
            }
        }
        public bool IsResultTabSelected
        {
            get
            {
                return _isResultTabSelected;
            }
            set
            {
                SetProperty(ref _isResultTabSelected, value);
            }
        }

        public string CurrentProgressItem
        {
            get { return _currentProgressItem; }
            set { SetProperty(ref _currentProgressItem, value); }
        }

        public string CurrentFilePath
        {
            get { return _currentFilePath; }
            set { SetProperty(ref _currentFilePath, value); }
        }

        public bool IsDefragCanceled
        {
            get { return _isDefragCanceled; }
            set { SetProperty(ref _isDefragCanceled, value); }
        }

        public bool IsDefragStarted
        {
            get { return _isDefragStarted; }
            set { SetProperty(ref _isDefragStarted, value); }
        }

        public ObservableCollection<DefragFileInfoViewModel> AnalyzedFiles
        {
            get
            {
                return _analyzedFiles;
            }
            set
            {
                SetProperty(ref _analyzedFiles, value);
            }
        }

        public int TotalFragments
        {
            get
            {
                return _totalFragments;
            }
            set
            {
                SetProperty(ref _totalFragments, value);
            }
        }
        #endregion Public Members

        #region Delegate Commnads
        private DelegateCommand _startTuneupCommand;
        /// <summary>
        /// Created on the first read; IsRegistryDefragEnabled uses this field to raise
        /// CanExecuteChanged.
        /// </summary>
        public ICommand StartTuneupCommand => _startTuneupCommand ?? (_startTuneupCommand = new DelegateCommand(ExecuteStartTuneupCommand, CanExecuteStartTuneupCommand));
        private async void ExecuteStartTuneupCommand()
        {
            // State is reset and the progress tab shown before the await, so progress events from
            // the run land in a freshly emptied list with zeroed counters.
            Constants.APP_IDLE = false;
            TotalFragments = 0;
            AnalyzeProgress = 0;
            DefragProgress = 0;
            IsDefragCanceled = false;
            IsDefragStarted = false;

            IsProgressTabSelected = true;
            IsOptionsTabSelected = false;
            IsResultTabSelected = false;

            // Cleared on the UI thread before the run starts; items posted by the progress handler
            // are added after this.
            AnalyzedFiles.Clear();
            CurrentProgressItem = "Analyzing fragments...";
            CurrentFilePath = "";

            // The command is invoked on the UI thread, so execution continues there after the
            // background run finishes.
            await AnalyzeAndDefragRegistryAsync();
            // Only defragmented files count; for example, defragmented files with 3 and 0
            // fragments plus an untouched one with 7 give a total of 3.
            TotalFragments = AnalyzedFiles.Where(f => f.IsDefragmented).Sum(s => s.Fragments);
            // After a cancel all three tabs are deselected and the last-run time is not recorded.
            if (IsDefragCanceled)
            {
                IsResultTabSelected = false;
                IsProgressTabSelected = false;
                IsOptionsTabSelected = false;
            }
            else
            {
                IsResultTabSelected = true;
                IsProgressTabSelected = false;
                IsOptionsTabSelected = false;

                // Stores the current time as the last tuneup and resets the home tile text to zero
                // days.
                UsageStatisticsUtils usageUtils = new UsageStatisticsUtils(_logger);
                usageUtils.SetLastTuneupTime(DateTime.Now);
                _homeViewModel.Tuneup.TextLineOne = "Last run 0 days ago";
                _homeViewModel.Tuneup.TextLineTwo = "";
            }
            Constants.APP_IDLE = true;
        }

        private bool CanExecuteStartTuneupCommand()
        {
            // Depends only on the enabled option, not on whether a run is already in progress.
            return _isRegistryDefragEnabled;
        }

        private Task AnalyzeAndDefragRegistryAsync()
        {
            return Task.Run(() =>
            {
                // Resolves the group view model from the Autofac container via the service locator
                // in order to read and clear its ShouldShowUpdateAfterOperation flag.
                ITuneupGroupViewModel tuneup = ServiceLocator.Current.GetInstance<IContainer>().Resolve<ITuneupGroupViewModel>();
                Constants.APP_IDLE = false;
                // Runs synchronously on the thread-pool thread; progress is reported only through
                // the RegistryDefragProgressUpdated event.
                _registryDefragmenter.RegistryDefrag(DefragmentationMode.AnalyzeAndDefrag);
                Constants.APP_IDLE = true;

                // should show update after post operation
                if (tuneup.ShouldShowUpdateAfterOperation)
                {
                    // Cleared before the popup is shown, so one request produces one popup.
                    tuneup.ShouldShowUpdateAfterOperation = false;
                    // Posted to the dispatcher because this code runs off the UI thread.
                    Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        ViewsUtils.ShowNewVersionAvailablePopupView(false, "Scan and cleaning complete!");
                    }));
                }
            });
        }
        #endregion Delegate Commands

        #region Cancel Command
        private DelegateCommand _cancelTuneupCommand;
        public ICommand CancelTuneupCommand => _cancelTuneupCommand ?? (_cancelTuneupCommand = new DelegateCommand(ExecuteCancelTuneupCommand, CanExecuteCancelTuneupCommand));
        private void ExecuteCancelTuneupCommand()
        {
            // Asks the defragmenter to stop and marks the run as canceled;
            // ExecuteStartTuneupCommand checks this flag after its await and skips the result tab.
            _registryDefragmenter.StopRegistryDefrag();
            IsDefragCanceled = true;
            Constants.APP_IDLE = true;
        }

        private bool CanExecuteCancelTuneupCommand()
        {
            // Always enabled, even when no run is active.
            return true;
        }
        #endregion Cancel Command

        #region Reset Command
        private DelegateCommand _resetTuneupCommand;
        public ICommand ResetTuneupCommand => _resetTuneupCommand ?? (_resetTuneupCommand = new DelegateCommand(ExecuteResetTuneupCommand, CanExecuteResetTuneupCommand));

        private void ExecuteResetTuneupCommand()
        {
            // Returns to the options tab; analyzed files and progress values are kept until the
            // next start resets them.
            IsOptionsTabSelected = true;
            IsProgressTabSelected = false;
            IsResultTabSelected = false;
        }

        private bool CanExecuteResetTuneupCommand()
        {
            return true;
        }
        #endregion Reset Command

    }
}
