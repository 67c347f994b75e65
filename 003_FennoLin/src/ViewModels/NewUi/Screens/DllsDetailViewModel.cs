/*
 * Lists programs that fail to start because of a missing or damaged DLL, with a tick on each row.
 * Rows that can be fixed carry the fix to install. The other rows carry link text that points to a
 * different repair route. CreateSample fills four such rows, with a count and a selected-space
 * summary.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Prism.Mvvm;
using Services.Localization;
using Services.Utils;
using FennoLin.ViewModels.NewUi.Live;

namespace FennoLin.ViewModels.NewUi.Screens
{
    public class DllRow : BindableBase
    {
        public object Data { get; set; }
        public string Program { get; set; }
        public string Detail { get; set; }
        public string Dll { get; set; }
        public string Fix { get; set; }
        public string LinkText { get; set; }
        public bool Fixable { get; set; }
        /// <summary>
        /// Rows start ticked, so a new list is fully selected until ticks are cleared.
        /// </summary>
        private bool _isChecked = true;
        public bool IsChecked { get { return _isChecked; } set { SetProperty(ref _isChecked, value); } }
    }

    public class DllsDetailViewModel : BindableBase
    {
        public List<DllRow> Rows { get; set; } = new List<DllRow>();
        public string Count { get; set; }
        public string SelectedSummary { get; set; }
        public ICommand BackCommand { get; set; }
        public ICommand CleanCommand { get; set; }
        public ICommand UncheckAllCommand { get; set; }
        public ICommand LinkCommand { get; set; }

        public static DllsDetailViewModel CreateSample(bool pro)
        {
            // The count of 2 matches the two Fixable rows below. The same byte count is passed
            // both raw and as formatted text to ResultRows.SelectedSummary.
            var vm = new DllsDetailViewModel
            {
                Count = Loc.P("Scan.Dlls.Count", 2),
                SelectedSummary = ResultRows.SelectedSummary(4831838208, NewUiController.FormatBytes(4831838208), 17571)
            };
            // The first row's last failure is today at 9:12 AM: 9.2 hours past midnight is 9 hours
            // 12 minutes.
            vm.Rows.Add(new DllRow
            {
                Program = "Adobe Photoshop Elements",
                Detail = Loc.P("Scan.Dlls.FailedToStartLast", 3, Loc.Time(System.DateTime.Today.AddHours(9.2))),
                Dll = "MSVCP140.dll",
                Fix = "Install Visual C++ runtime",
                Fixable = true
            });
            vm.Rows.Add(new DllRow
            {
                Program = "Age of Empires III",
                Detail = Loc.P("Scan.Dlls.FailedToStart", 1),
                Dll = "d3dx9_43.dll",
                Fix = "Install DirectX runtime",
                Fixable = true
            });
            // Rows with LinkText and no Fix leave Fixable at its default of false.
            vm.Rows.Add(new DllRow
            {
                Program = "QuickBooks Desktop",
                Detail = "This file belongs to QuickBooks itself. ",
                LinkText = "Repair QuickBooks",
                Dll = "qbupdate.dll"
            });
            vm.Rows.Add(new DllRow
            {
                Program = "Windows system file",
                Detail = "Damaged Windows files are fixed by Windows' own tools. ",
                LinkText = "Open Windows Repair",
                Dll = "dxgi.dll"
            });
            return vm;
        }
    }
}
