/*
 * The Software Updates page: one row per program with a newer version and the Windows updates
 * waiting, from a software-updates check (or a built-in sample), with the selection the results
 * screen mirrors. The controller wires its commands; the page keeps the ticks, the busy flag and
 * the automatic-update switch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prism.Commands;
using Prism.Mvvm;
using Services.Localization;
using Services.Models;
using Services.SoftwareUpdater;

namespace FennoLin.ViewModels.NewUi.Screens
{
    public class SoftwareUpdatesViewModel : BindableBase
    {
        public string Title { get; set; }
        public List<SoftwareUpdateRow> Rows { get; } = new List<SoftwareUpdateRow>();

        private List<WindowsUpdateRow> _windows = new List<WindowsUpdateRow>();
        public List<WindowsUpdateRow> WindowsRows { get { return _windows; } }
        public bool HasWindows { get { return _windows.Count > 0; } }
        private DateTime _windowsCheckedUtc;
        public DateTime WindowsCheckedUtc { get { return _windowsCheckedUtc; } }

        /// <summary>Rows the user ticked that can still be updated.</summary>
        public int SelectedCount { get { return Rows.Count(r => r.IsChecked && r.CanUpdate && !r.IsDone); } }
        public bool HasSelection { get { return SelectedCount > 0; } }

        private bool _isBusy;
        public bool IsBusy { get { return _isBusy; } set { SetProperty(ref _isBusy, value); } }

        private bool _autoUpdate;
        /// <summary>The automatic-update switch; a change made on the page goes to AutoUpdateChanged.</summary>
        public bool AutoUpdate
        {
            get { return _autoUpdate; }
            set { if (SetProperty(ref _autoUpdate, value) && AutoUpdateChanged != null) AutoUpdateChanged(value); }
        }
        public Action<bool> AutoUpdateChanged { get; set; }

        /// <summary>Ticks or unticks every row that can still be updated, then tells SelectAllDone;
        /// reads as ticked while every such row is.</summary>
        public bool SelectAll
        {
            get { return OpenRows.Any() && OpenRows.All(r => r.IsChecked); }
            set
            {
                foreach (var r in OpenRows) r.IsChecked = value;
                RefreshSelected();
                if (SelectAllDone != null) SelectAllDone();
            }
        }
        public Action SelectAllDone { get; set; }

        /// <summary>The rows that can still be updated: the ones Select all ticks.</summary>
        IEnumerable<SoftwareUpdateRow> OpenRows { get { return Rows.Where(r => r.CanUpdate && !r.IsDone && !r.IsIgnored); } }

        private string _sizeForYourSelection;
        /// <summary>The room the page takes beside the results screen's selection; null gives it back.</summary>
        public string SizeForYourSelection { get { return _sizeForYourSelection; } set { SetProperty(ref _sizeForYourSelection, value); } }

        public DelegateCommand BackCommand { get; set; }
        public DelegateCommand UpdateSelectedCommand { get; set; }
        public DelegateCommand UpdateAllCommand { get; set; }
        public DelegateCommand<SoftwareUpdateRow> CloseAndUpdateCommand { get; set; }
        public DelegateCommand<SoftwareUpdateRow> SkipCommand { get; set; }
        public DelegateCommand<SoftwareUpdateRow> OpenDownloadCommand { get; set; }
        public DelegateCommand<SoftwareUpdateRow> IgnoreCommand { get; set; }
        public DelegateCommand<SoftwareUpdateRow> StopIgnoringCommand { get; set; }
        public DelegateCommand<SoftwareUpdateRow> SelfUpdateCommand { get; set; }
        public DelegateCommand OpenWindowsUpdateCommand { get; set; }

        public static SoftwareUpdatesViewModel From(SoftwareUpdateScanResult result, string title, DateTime nowUtc)
        {
            var vm = new SoftwareUpdatesViewModel { Title = title };
            foreach (var u in result.Updates) vm.Rows.Add(RowFor(u));
            vm.SetWindows(result.Windows, nowUtc);
            return vm;
        }

        /// <summary>The page with made-up programs, for a look without a scan.</summary>
        public static SoftwareUpdatesViewModel Sample()
        {
            var result = new SoftwareUpdateScanResult { State = SoftwareScanState.Found };
            result.Updates.Add(new SoftwareUpdate { Id = "Sample.Browser", Name = "Sample Browser", Version = "120.0", AvailableVersion = "121.0", IsSelected = true });
            result.Updates.Add(new SoftwareUpdate { Id = "Sample.Player", Name = "Sample Player", Version = "3.0.18", AvailableVersion = "3.0.20", IsSelected = true });
            result.Windows.Add(new WindowsUpdateItem { UpdateId = "sample", Title = "Security update", Kb = "KB0000000", IsSecurity = true });
            return From(result, Loc.T("Scan.Category.Software.Name"), DateTime.UtcNow);
        }

        public void SetWindows(List<WindowsUpdateItem> items, DateTime nowUtc)
        {
            _windows = (items ?? new List<WindowsUpdateItem>()).Select(w => new WindowsUpdateRow
            {
                Data = w, Title = w.Title, Kb = w.Kb, IsSecurity = w.IsSecurity, ImportanceText = w.Importance,
                ImportanceKind = w.IsSecurity ? "security" : ""
            }).ToList();
            _windowsCheckedUtc = nowUtc;
            RaisePropertyChanged("WindowsRows");
            RaisePropertyChanged("HasWindows");
        }

        /// <summary>Redraws the selection and moves ignored rows to their tab.</summary>
        public void RefreshSelected()
        {
            foreach (var r in Rows)
            {
                r.IsIgnored = r.Data != null && r.Data.IsIgnored;
                r.Tab = r.IsIgnored ? SoftwareUpdateRow.TabSkipped : r.IsDone ? SoftwareUpdateRow.TabUpToDate : SoftwareUpdateRow.TabOutdated;
            }
            RaisePropertyChanged("SelectedCount");
            RaisePropertyChanged("HasSelection");
            RaisePropertyChanged("SelectAll");
        }

        private static SoftwareUpdateRow RowFor(SoftwareUpdate u)
        {
            return new SoftwareUpdateRow
            {
                Data = u, Name = u.Name, Installed = u.Version, Latest = u.AvailableVersion,
                VersionOld = u.Version, VersionNew = u.AvailableVersion,
                CanUpdate = !string.IsNullOrEmpty(u.Id),
                IsChecked = u.IsSelected && !u.IsIgnored,
                IsIgnored = u.IsIgnored
            };
        }
    }
}
