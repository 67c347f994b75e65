/*
 * Lists installed drivers from the drivers service in Records and shows them through the default
 * collection view, filtered by a case-insensitive search on name and description. The constructor
 * wires the filter to SearchText changes, sends a drivers report when the report service asks for
 * one, and then starts the first load without waiting for it. Each load clears the list and the
 * search, adds drivers while skipping repeated names, and selects the first one.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Services.Interfaces;
using Services.Interfaces.DriversUpdater;
using Services.Models;
using Prism.Commands;
using Prism.Mvvm;
using FennoLin.Interfaces.ViewModels;
using Services.Utils;

namespace FennoLin.ViewModels.DriversUpdater
{
    public class DriversUpdaterViewModel : BindableBase, IDriversUpdaterViewModel 
    {
        #region Fields

        private ICollectionView _filteredRecords;
        private DriverItem selectedDriver;

        private ILog _logger;

        private readonly IDriversUpdaterService _driversUpdater;

        private readonly IDriversReportService _driversReportService;

        #endregion

        #region Properties

        public ObservableCollection<DriverItem> Records { get; }
        
        public ICollectionView FilteredRecords
        {
            get { return _filteredRecords; }
            set { SetProperty(ref _filteredRecords, value); }
        }

        public DriverItem SelectedDriver
        {
            get { return selectedDriver; }
            set { SetProperty(ref selectedDriver, value); }
        }

        public ICommand RefreshDataCommand { get; }
        
        private bool isRefreshingData;
        public bool IsRefreshingData
        {
            get { return isRefreshingData; }
            set { SetProperty(ref isRefreshingData, value); }
        }

        private string searchText;
        public string SearchText
        {
            get { return searchText; }
            set { SetProperty(ref searchText, value); }
        }

        #endregion

        #region Constructors

        public DriversUpdaterViewModel(ILog logger, IDriversUpdaterService driversUpdater,
                                          IDriversReportService driversReportService)
        {
            _logger = logger;

            _driversUpdater = driversUpdater;
            _driversReportService = driversReportService;

            Records = new ObservableCollection<DriverItem>();

            // The default view wraps Records, so clearing or adding records updates the filtered
            // view without reassigning it.
            FilteredRecords = CollectionViewSource.GetDefaultView(Records);

            // ObservesProperty re-queries CanExecute whenever IsRefreshingData changes.
            RefreshDataCommand = new DelegateCommand(OnRefreshData, CanExecuteRefreshData)
                                     .ObservesProperty(() => IsRefreshingData);


            // Reacts only to SearchText changes, which SetProperty raises only when the text
            // actually differs. It then installs a lower-cased contains match on name or
            // description and selects the first visible match.
            PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "SearchText")
                {
                    FilteredRecords.Filter = new Predicate<object>(obj =>
                    {
                        DriverItem item = obj as DriverItem;
                        return (item.Name.ToLower().Contains(SearchText.ToLower())
                                || (item.Description.ToLower().Contains(SearchText.ToLower())));
                    });
                    FilteredRecords.Refresh();
                    if (FilteredRecords.Cast<object>().Any())
                    {
                        SelectedDriver = FilteredRecords.Cast<object>().First() as DriverItem;
                    }
                }
            };

            _logger.Error("[DriversUpdaterViewModel] Checking if we should send the report...");
            if (_driversReportService.ShouldSendDriversReport())
            {
                _logger.Error("[DriversUpdaterViewModel] We should send the report!");
                _driversReportService.SendDriversReport();
            }

            // The load starts here through an async void method, so the constructor returns before
            // the drivers arrive.
            OnRefreshData();
        }

        #endregion

        #region Private Methods

        private bool CanExecuteRefreshData()
        {
            return true;
        }

        /// <summary>
        /// async void, so the command and the constructor can start a load without awaiting it.
        /// </summary>
        private async void OnRefreshData()
        {
            await LoadDataAsync();
        }

        private async Task LoadDataAsync()
        {
            _logger.Error("[DriversUpdaterViewModel] LoadDataAsync called");

            IsRefreshingData = true;

            Records.Clear();
            // Resetting the search reruns the filter through the PropertyChanged handler whenever
            // the text was not already empty.
            SearchText = string.Empty;

            Stopwatch stopwatch = new Stopwatch();

            stopwatch.Start();
            foreach (DriverItem item in await _driversUpdater.GetDriversAsync())
            {
                // Records are keyed by Name: the first driver with a given name is kept, and later
                // ones are dropped. For example, two "Audio" entries leave one.
                if(Records.Where(x => x.Name == item.Name).Count() == 0)
                    Records.Add(item);
            }

            if (Records.Count > 0)
            {
                // Selects the first record in load order, not in the filtered view.
                SelectedDriver = Records[0];
            }

            IsRefreshingData = false;
            stopwatch.Stop();
            _logger.Error(String.Format("LoadDataAsync end: elapsed time = {0} ms", stopwatch.ElapsedMilliseconds));
        }
        #endregion

        #region IDriversUpdaterService Members

        /// <summary>
        /// Only logs that it was called.
        /// </summary>
        public void Init()
        {            
            _logger.Error("[DriversUpdaterViewModel] Init called");
        }
        #endregion
    }
}
