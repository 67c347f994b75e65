/*
 * Backs the deleted file recovery screen: a drive choice, category tabs, and a list of found
 * files, each with a recovery chance. Files keeps the full list and a search-filtered copy.
 * Setting Files or Search reruns the filter and raises Files, and once a filtered copy exists the
 * getter returns it. Each row maps its chance key to how full its bar is.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Prism.Mvvm;
using Services.Localization;
using Services.Utils;
using FennoLin.ViewModels.NewUi.Live;

namespace FennoLin.ViewModels.NewUi.Screens
{
    public class RecoverRow : BindableBase
    {
        public object Data { get; set; }
        private bool _isChecked;
        public bool IsChecked { get { return _isChecked; } set { SetProperty(ref _isChecked, value); } }
        public string Name { get; set; }
        public string Folder { get; set; }
        public string Size { get; set; }
        public string Deleted { get; set; }
        public string Chance { get; set; }
        public string ChanceKind { get; set; }
        // The chance's untranslated key; ChancePercent is how far the chance
        // bar fills for it.
        public string ChanceState { get { return ChanceKind ?? Chance; } }
        /// <summary>
        /// Excellent fills 100 and Partial 55; any other key, such as Overwritten, fills 8.
        /// </summary>
        public double ChancePercent { get { return ChanceState == "Excellent" ? 100 : ChanceState == "Partial" ? 55 : 8; } }
    }

    public class FileRecoveryViewModel : BindableBase
    {
        public int DriveIndex { get; set; }
        public string SsdWarning { get; set; }

        /// <summary>
        /// A null list becomes empty. Until Files or Search is first set, the getter returns the
        /// full list itself, so rows added then go into it. After that it returns the filtered
        /// copy, and rows added to the copy do not reach the full list.
        /// </summary>
        public List<RecoverRow> Files { get { return _shown ?? _all; } set { _all = value ?? new List<RecoverRow>(); Apply(); } }
        private List<RecoverRow> _all = new List<RecoverRow>(), _shown;
        private string _search;
        /// <summary>
        /// Setting Search raises Files, not Search.
        /// </summary>
        public string Search { get { return _search; } set { _search = value; Apply(); } }

        void Apply()
        {
            // Builds a new list from the full list on every call, matching the search against each
            // row's name and folder.
            _shown = _all.Where(r => ListTools.Matches(_search, r.Name, r.Folder)).ToList();
            RaisePropertyChanged("Files");
        }
        public List<string> Drives { get; set; } = new List<string>();
        public List<TabInfo> Filters { get; set; } = new List<TabInfo>();
        public string SelectedSummary { get; set; }
        public ICommand BackCommand { get; set; }
        public ICommand ScanCommand { get; set; }
        public ICommand RecoverCommand { get; set; }

        public static FileRecoveryViewModel CreateSample(bool pro)
        {
            var vm = new FileRecoveryViewModel
            {
                Drives = { "OS (C:\\) — SSD", "Data (D:\\) — HDD", "USB Drive (E:\\)" },
                SsdWarning = "C: is an SSD. Windows erases deleted files on SSDs quickly, so fewer files can be recovered. Recovery works best on hard drives, USB sticks and SD cards.",
                SelectedSummary = "3 files selected (9.9 MB) · Files are saved to a different drive so nothing gets overwritten"
            };
            // Each entry is split at the bar into name and count; only the All tab starts active.
            foreach (var f in new[] { "All|1,248", "Pictures|412", "Documents|96", "Videos|18", "Music|37", "Other|685" })
                vm.Filters.Add(new TabInfo { Name = f.Split('|')[0], Count = f.Split('|')[1], IsActive = f == "All|1,248" });
            // Neither Files nor Search has been set here, so these rows go into the full list.
            vm.Files.Add(new RecoverRow { IsChecked = true, Name = "Tax Return 2025.pdf", Folder = "C:\\Users\\Alex\\Documents\\Taxes\\", Size = "1.8 MB", Deleted = "2 days ago", Chance = "Excellent" });
            vm.Files.Add(new RecoverRow { IsChecked = true, Name = "IMG_4417.jpg", Folder = "C:\\Users\\Alex\\Pictures\\Camera Roll\\", Size = "4.2 MB", Deleted = "5 days ago", Chance = "Excellent" });
            vm.Files.Add(new RecoverRow { IsChecked = true, Name = "IMG_4418.jpg", Folder = "C:\\Users\\Alex\\Pictures\\Camera Roll\\", Size = "3.9 MB", Deleted = "5 days ago", Chance = "Excellent" });
            vm.Files.Add(new RecoverRow { Name = "Budget 2026.xlsx", Folder = "C:\\Users\\Alex\\Desktop\\", Size = "88 KB", Deleted = "3 weeks ago", Chance = "Partial" });
            vm.Files.Add(new RecoverRow { Name = "Vacation 2024.mp4", Folder = "C:\\Users\\Alex\\Videos\\", Size = "1.2 GB", Deleted = "2 months ago", Chance = "Overwritten" });
            vm.Files.Add(new RecoverRow { Name = "letter to bank.docx", Folder = "C:\\Users\\Alex\\Documents\\", Size = "24 KB", Deleted = "1 week ago", Chance = "Excellent" });
            return vm;
        }
    }
}
