/*
 * Describes the drives offered for wiping, each with its own wipe commands and a flag for whether
 * the whole drive may be wiped or only its free space. The list setter keeps Drives non-null and
 * announces HasDrives with it.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Prism.Mvvm;
using Services.Localization;
using Services.SecurityExtras;

namespace FennoLin.ViewModels.NewUi.Screens
{
    public class DriveRow
    {
        public string Letter { get; set; }     // "E:"
        /// <summary>The drive as the shredder names it: its letter.</summary>
        public string Name { get { return Letter; } }
        public string Title { get; set; }
        public string Details { get; set; }
        public bool IsFlash { get; set; }
        /// <summary>
        /// When this is false, EntireBlockedText gives the reason shown while the free-space wipe
        /// stays available; in the sample the Windows drive is the one marked this way.
        /// </summary>
        public bool CanWipeEntire { get; set; }
        /// <summary>Why an entire wipe is not offered, that still keeps the free line — e.g. the Windows drive.</summary>
        public string EntireBlockedText { get; set; }
        public ICommand WipeEntireCommand { get; set; }
        public ICommand WipeFreeCommand { get; set; }
    }

    public class DriveShredderViewModel : BindableBase
    {
        private List<DriveRow> _drives = new List<DriveRow>();
        /// <summary>
        /// A null value is stored as an empty list, so HasDrives never reads a null; HasDrives is
        /// raised by hand because it is computed from the list.
        /// </summary>
        public List<DriveRow> Drives { get { return _drives; } set { SetProperty(ref _drives, value ?? new List<DriveRow>()); RaisePropertyChanged("HasDrives"); } }
        public bool HasDrives { get { return _drives.Count > 0; } }
        public int PassesIndex { get; set; }
        private int _driveIndex;
        /// <summary>The picked drive's place in Drives.</summary>
        public int DriveIndex { get { return _driveIndex; } set { if (SetProperty(ref _driveIndex, value)) RaisePropertyChanged("SelectedDrive"); } }
        /// <summary>The picked drive's name; null when there are no drives.</summary>
        public string SelectedDrive { get { return _driveIndex >= 0 && _driveIndex < _drives.Count ? _drives[_driveIndex].Name : null; } }
        public ICommand BackCommand { get; set; }

        public static DriveShredderViewModel CreateSample(bool pro)
        {
            var m = new DriveShredderViewModel();
            m.Drives.Add(new DriveRow { Letter = "C:", Title = "OS (C:)", Details = "Internal SSD · NTFS · 211 GB free of 953 GB",
                IsFlash = true, EntireBlockedText = "Windows drive: only free space can be wiped" });
            m.Drives.Add(new DriveRow { Letter = "E:", Title = "SANDISK (E:)", Details = "USB stick · exFAT · 12.1 GB free of 14.9 GB",
                IsFlash = true, CanWipeEntire = true });
            m.Drives.Add(new DriveRow { Letter = "F:", Title = "BACKUP (F:)", Details = "External drive · NTFS · 400 GB free of 931 GB",
                CanWipeEntire = true });
            return m;
        }
    }
}
