/*
 * Lists the software updates reported by the updater service and lets the user apply one of them
 * or all checked ones. The constructor builds the commands and starts a load right away;
 * LoadDataAsync refills Records and selects the first entry. IsRefreshingData and IsUpdating act
 * as shared busy flags that every command observes, so refresh and both update commands are
 * disabled while either is set, and the single update also needs a SelectedUpdate. After each
 * update, a status text mapped from the returned SoftwareUpdateStatus is written onto the
 * SoftwareUpdate item itself.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using Services.Models;
using ILog = Services.Interfaces.ILog;
using Services.Interfaces.SoftwareUpdater;

namespace FennoLin.ViewModels.SoftwareUpdater
{
    public class SoftwareUpdaterViewModel:BindableBase
    {
        private readonly ILog _logger;
        private readonly ISoftwareUpdaterService _softwareUpdater;

        /// <summary>
        /// Bound list of updates; it is cleared and refilled on every load and is the source of
        /// both the selection and the batch update set.
        /// </summary>
        public ObservableCollection<SoftwareUpdate> Records { get; }

        public ICommand RefreshDataCommand { get; }
        public ICommand UpdateAppCommand { get; }
        public ICommand UpdateAppsCommand { get; }
        public ICommand DebugOutputCommand { get; }

        bool isRefreshingData;
        public bool IsRefreshingData
        {
            get { return isRefreshingData; }
            set { SetProperty(ref isRefreshingData, value); }
        }

        bool isUpdating;
        public bool IsUpdating
        {
            get { return isUpdating; }
            set { SetProperty(ref isUpdating, value); }
        }

        SoftwareUpdate selectedUpdate;
        public SoftwareUpdate SelectedUpdate
        {
            get { return selectedUpdate; }
            set { SetProperty(ref selectedUpdate, value); }
        }

        public SoftwareUpdaterViewModel(ISoftwareUpdaterService softwareUpdater, ILog logger)
        {
            _logger = logger;
            _softwareUpdater = softwareUpdater;
            Records = new ObservableCollection<SoftwareUpdate>();

            // ObservesProperty re-queries CanExecute whenever a listed property changes, so button
            // states follow the busy flags and the selection without manual RaiseCanExecuteChanged
            // calls.
            RefreshDataCommand = new DelegateCommand(OnRefreshData, CanExecuteRefreshData)
              .ObservesProperty(() => IsRefreshingData)
              .ObservesProperty(() => IsUpdating);
            UpdateAppCommand = new DelegateCommand(OnUpdateApp, CanExecuteUpdateApp)
              .ObservesProperty(() => IsUpdating)
              .ObservesProperty(() => IsRefreshingData)
              .ObservesProperty(() => SelectedUpdate);
            UpdateAppsCommand = new DelegateCommand(OnUpdateApps, CanExecuteUpdateApps)
              .ObservesProperty(() => IsUpdating)
              .ObservesProperty(() => IsRefreshingData);
            DebugOutputCommand = new DelegateCommand(OnDebugOutput);

            // OnRefreshData is async void, so the constructor returns before the records arrive;
            // load failures are logged inside LoadDataAsync.
            OnRefreshData();
        }

        /// <summary>
        /// Dumps the selected item's name and every record's name and selection flag to the log,
        /// using the error level.
        /// </summary>
        void OnDebugOutput()
        {
            _logger.Error("[SoftwareUpdaterViewModel] OnDebugOutput called");
            if (SelectedUpdate != null)
            {
                _logger.Error("[SoftwareUpdaterViewModel] SelectedUpdate.Name = " + SelectedUpdate.Name);
            }
            foreach (SoftwareUpdate su in Records)
            {
                _logger.Error(string.Format("[SoftwareUpdaterViewModel] record: {0} {1}", su.Name, su.IsSelected));
            }
        }

        async Task LoadDataAsync()
        {
            _logger.Error("LoadDataAsync called");
            // Set before clearing so that all commands are disabled for the whole reload.
            IsRefreshingData = true;
            Records.Clear();

            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            try
            {
                // A failure from the service is logged and swallowed, and any records added before
                // it stay in the list.
                foreach (var item in await _softwareUpdater.GetSoftwareUpdatesAsync())
                {
                    Records.Add(item);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"LoadDataAsync failed: {ex}");
            }

            // On an empty result SelectedUpdate is left as it was.
            if (Records.Count > 0)
            {
                SelectedUpdate = Records[0];
            }

            IsRefreshingData = false;

            stopWatch.Stop();

            _logger.Error($"LoadDataAsync end: elapsed time = {stopWatch.ElapsedMilliseconds} ms");
        }

        async Task UpdateAppAsync()
        {
            _logger.Error("[SoftwareUpdaterViewModel] OnUpdateApp called");

            // The selection is captured so that a selection change during the await does not
            // redirect the status writes; CanExecuteUpdateApp keeps it non-null at start.
            var app = SelectedUpdate;

            IsUpdating = true;
            app.IsUpdating = true;
            app.Status = "Updating";

            // The continuation runs whether the update faults or completes, so both busy flags are
            // cleared either way; a fault turns into the status "Error" instead of being rethrown.
            await _softwareUpdater.UpdateAppAsync(app.Id).ContinueWith(t =>
            {
                _logger.Error("[SoftwareUpdaterViewModel] OnUpdateApp end");
                IsUpdating = false;
                app.IsUpdating = false;
                if (t.IsFaulted)
                {
                    _logger.Error($"[SoftwareUpdaterViewModel] OnUpdateApp failed: {t.Exception}");
                    app.Status = "Error";
                }
                else
                {
                    // Reset first, so a result that none of the branches below handles leaves the
                    // status empty.
                    app.Status = "";
                    _logger.Error($"[SoftwareUpdaterViewModel] OnUpdateApp succeeded");
                    // On OK, AvailableVersion is copied into Version, so the item now shows the
                    // new version as installed.
                    if (t.Result == SoftwareUpdateStatus.OK)
                    {
                        app.Version = app.AvailableVersion;
                        app.Status = "Updated";
                    }
                    else if (t.Result == SoftwareUpdateStatus.Failed)
                    {
                        app.Status = "Failed";
                    }
                    else if (t.Result == SoftwareUpdateStatus.NotAvailble)
                    {
                        app.Status = "Not available";
                    }
                    else if (t.Result == SoftwareUpdateStatus.DownloadFileHashMismatch)
                    {
                        app.Status = "Hash mismatch error";
                    }
                    else if (t.Result == SoftwareUpdateStatus.PackageMissing)
                    {
                        app.Status = "Package missing";
                    }
                }
            });
        }

        async Task UpdateAppsAsync()
        {
            _logger.Error("[SoftwareUpdaterViewModel] OnUpdateApps called");


            IsUpdating = true;

            // Lazy query over Records that is enumerated twice: once to mark every checked item
            // Pending up front, then again to update the items one by one.
            var selectedItems = Records.Where(r => r.IsSelected);

            selectedItems.ToList().ForEach(r => r.Status = "Pending");

            // Items are updated in sequence, each awaiting the previous one, so later items keep
            // showing Pending until their turn.
            foreach (var app in selectedItems)
            {
                app.IsUpdating = true;
                app.Status = "Updating";

                SoftwareUpdateStatus result;
                try
                {
                    result = await _softwareUpdater.UpdateAppAsync(app.Id);
                }
                catch (Exception ex)
                {
                    // An exception marks only this item as Error, and the loop goes on with the
                    // next one.
                    _logger.Error($"[SoftwareUpdaterViewModel] OnUpdateApps failed: {ex}");
                    app.IsUpdating = false;
                    app.Status = "Error";
                    continue;
                }

                app.IsUpdating = false;

                if (result == SoftwareUpdateStatus.OK)
                {
                    app.Version = app.AvailableVersion;
                    app.Status = "Updated";
                }
                else if (result == SoftwareUpdateStatus.Failed)
                {
                    app.Status = "Failed";
                }
                else if (result == SoftwareUpdateStatus.NotAvailble)
                {
                    app.Status = "Not available";
                }
                else if (result == SoftwareUpdateStatus.DownloadFileHashMismatch)
                {
                    app.Status = "Hash mismatch error";
                }
                else if (result == SoftwareUpdateStatus.PackageMissing)
                {
                    app.Status = "Package missing";
                }
            }

            // Recomputed from the items instead of being set to false, so it stays true while any
            // item still reports IsUpdating.
            IsUpdating = Records.Any(r => r.IsUpdating);
        }

        /// <summary>
        /// DelegateCommand takes plain void actions, so these async void wrappers just await the
        /// task-returning methods.
        /// </summary>
        async void OnRefreshData()
        {
            await LoadDataAsync();
        }

        async void OnUpdateApp()
        {
            await UpdateAppAsync();
        }

        async void OnUpdateApps()
        {
            await UpdateAppsAsync();
        }

        bool CanExecuteRefreshData()
        {
            _logger.Error($"CanRefreshData called: IsUpdatingApp = {IsUpdating}, IsRefreshingData = {IsRefreshingData}");
            // Refresh is allowed only when neither a load nor an update is running.
            return !IsRefreshingData && !IsUpdating;
        }

        bool CanExecuteUpdateApp()
        {
            _logger.Error($"CanExecuteUpdateApp called: IsUpdatingApp = {IsUpdating}, IsRefreshingData = {IsRefreshingData}");
            // Also requires a selection, because UpdateAppAsync reads SelectedUpdate's members
            // without a null check.
            return !IsUpdating && !IsRefreshingData && SelectedUpdate != null;
        }

        bool CanExecuteUpdateApps()
        {
            // Does not check whether any record is checked; with none checked, the batch run only
            // toggles IsUpdating on and back off.
            return !IsUpdating && !IsRefreshingData;
        }
    }
}
