/*
 * Lists installed drivers from the updater service in an observable collection that keeps one
 * entry per name, exposes the default collection view over it for searching, and tracks a selected
 * driver. The constructor wires the search filter to this object's own PropertyChanged event. It
 * then asks the report service whether a driver report is due and sends it if so, and starts the
 * first load without awaiting it. Each load clears the records, resets the search text, refills
 * the collection and selects the first record, with IsRefreshingData set for the whole run.
 */
using Prism.Commands;
using Prism.Mvvm;
using Services.Interfaces;
using Services.Interfaces.DriversUpdater;
using Services.Models;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;
using FennoLin.Interfaces.ViewModels;

namespace FennoLin.ViewModels.DriversUpdater
{
    public class DriversUpdaterViewModel : BindableBase, IDriversUpdaterViewModel
    {
        private ICollectionView _filteredRecords;
        private DriverItem selectedDriver;
        private readonly ILog _logger;
        private readonly IDriversUpdaterService _driversUpdater;
        private readonly IDriversReportService _driversReportService;

        public ObservableCollection<DriverItem> Records { get; }
        public ICollectionView FilteredRecords {
            get { return _filteredRecords; }
            set { SetProperty(ref _filteredRecords, value); }
        }

        public DriverItem SelectedDriver {
            get { return selectedDriver; }
            set { SetProperty(ref selectedDriver, value); }
        }

        public ICommand RefreshDataCommand { get; }

        public DriversUpdaterViewModel(ILog logger, IDriversUpdaterService driversUpdater, IDriversReportService driversReportService)
        {
            _logger = logger;
            _driversUpdater = driversUpdater;
            _driversReportService = driversReportService;
            Records = new ObservableCollection<DriverItem>();
            // GetDefaultView returns the view bound to Records, so records added later appear in
            // FilteredRecords without reassigning it.
            FilteredRecords = CollectionViewSource.GetDefaultView(Records);
            // ObservesProperty re-queries CanExecute whenever IsRefreshingData changes, but
            // CanExecuteRefreshData always returns true, so the command stays enabled during a
            // load.
            RefreshDataCommand = new DelegateCommand(OnRefreshData, CanExecuteRefreshData).ObservesProperty(() => IsRefreshingData);
            // SetProperty raises PropertyChanged only when the value actually changes, so the
            // filter is rebuilt only when SearchText gets a new value.
            PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(SearchText))
                {
                    FilteredRecords.Filter = item =>
                    {
                        DriverItem driverItem = item as DriverItem;
                        // Matches a case-insensitive substring of Name or Description. An empty
                        // SearchText matches every driver, because Contains("") is true.
                        // SearchText, Name and Description must be non-null here.
                        return (driverItem.Name.ToLower().Contains(SearchText.ToLower())) ||
                               (driverItem.Description.ToLower().Contains(SearchText.ToLower()));
                    };
                    FilteredRecords.Refresh();
                    // The first visible item becomes the selection. When nothing matches, the
                    // previous selection is kept.
                    if (FilteredRecords.Cast<object>().Any())
                    {
                        SelectedDriver = FilteredRecords.Cast<object>().First() as DriverItem;

                    }
                }
            };

            _logger.Error("[DriversUpdaterViewModel] Checking if we should send the report...");
            // The report check and send run synchronously in the constructor, before the first
            // load starts.
            if (_driversReportService.ShouldSendDriversReport())
            {
                _logger.Error("[DriversUpdaterViewModel] We should send the report!");
                _driversReportService.SendDriversReport();
            }

            // Not awaited, so the constructor returns while the load is still running.
            OnRefreshData();
        }

        private bool CanExecuteRefreshData()
        {
            return true;
        }

        /// <summary>
        /// Because this is async void, an exception from LoadDataAsync cannot be caught by the
        /// caller of the command.
        /// </summary>
        private async void OnRefreshData()
        {
            await LoadDataAsync();
        }

        bool isRefreshingData;
        public bool IsRefreshingData
        {
            get { return isRefreshingData; }
            set { SetProperty(ref isRefreshingData, value); }
        }


        string searchText;
        public string SearchText
        {
            get { return searchText; }
            set { SetProperty(ref searchText, value); }
        }

        async Task LoadDataAsync()
        {
            _logger.Error("[DriversUpdaterViewModel] LoadDataAsync called");
            IsRefreshingData = true;
            Records.Clear();
            // Changing SearchText from null or any text to empty fires the handler above. That
            // handler installs a filter that shows every record.
            SearchText = String.Empty;
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            foreach (var item in await _driversUpdater.GetDriversAsync())
            {
                // Keeps only the first driver for each exact, case-sensitive Name. For example,
                // two entries named "Audio" produce one record. Each check scans all of Records.
                if (Records.Where(x => x.Name == item.Name).Count() is 0)
                {
                    Records.Add(item);
                }
            }
            if (Records.Count > 0)
            {
                // Selects the first record in collection order, not the first one in the filtered
                // view.
                SelectedDriver = Records[0];
            }
            IsRefreshingData = false;
            stopwatch.Stop();
            _logger.Error($"LoadDataAsync end: elapsed time = {stopwatch.ElapsedMilliseconds} ms");
        }


        public void Init()
        {
            _logger.Error("[DriversUpdaterViewModel] Init called");
        }
    }
}
