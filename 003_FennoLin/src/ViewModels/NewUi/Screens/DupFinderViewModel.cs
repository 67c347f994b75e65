/*
 * Holds the duplicate file search options: which drives to search, size limits in megabytes,
 * whether names are ignored, and which copy to keep. By default, files under 1 MB and over 500 MB
 * are ignored, and the keep choice is index 0.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Prism.Mvvm;

namespace FennoLin.ViewModels.NewUi.Screens
{
    public class DriveChoice : BindableBase
    {
        public string Name { get; set; }
        private bool _isChecked;
        public bool IsChecked { get { return _isChecked; } set { SetProperty(ref _isChecked, value); } }
    }

    public class DupFinderViewModel : BindableBase
    {
        public List<DriveChoice> Drives { get; set; } = new List<DriveChoice>();

        public bool IgnoreUnder { get; set; } = true;
        /// <summary>
        /// The size limits are held as text, not numbers, so they must be parsed before use.
        /// </summary>
        public string UnderMb { get; set; } = "1";
        public bool IgnoreOver { get; set; } = true;
        public string OverMb { get; set; } = "500";
        public bool IgnoreName { get; set; } = true;
        public bool KeepEnabled { get; set; } = true;
        public int KeepIndex { get; set; }

        public ICommand BackCommand { get; set; }
        public ICommand AddFolderCommand { get; set; }
        public ICommand ScanCommand { get; set; }

        public static DupFinderViewModel CreateSample(bool pro)
        {
            // Only the first drive starts ticked in the sample.
            return new DupFinderViewModel
            {
                Drives = { new DriveChoice { Name = "OS (C:\\)", IsChecked = true }, new DriveChoice { Name = "Data (D:\\)" } }
            };
        }
    }
}
