/*
 * One drive on the secure-wipe screen: its name, space figures and the SSD and system flags the
 * screen sets, and whether it is selected. Selecting or clearing a drive asks the screen to
 * re-evaluate its start button; the SSD warning shows for a selected SSD unless the popup mode
 * hid it.
 */
using Prism.Mvvm;
using Services.Models.Antispyware;
using System.Linq;

namespace FennoLin.ViewModels.DriveShredder
{
    public class DriveForShredViewModel : BindableBase
    {
        private readonly SpywareOptionInfo _driveInfo;
        private readonly DriveShredderViewModel _owner;
        private bool _isSelected;
        private bool _isSSD;
        private bool _isSystem;
        private bool _hideSSDWarning;

        public DriveForShredViewModel(SpywareOptionInfo driveInfo, DriveShredderViewModel owner)
        {
            _driveInfo = driveInfo;
            _owner = owner;
            DisplayName = driveInfo.DisplayName;
            FreeSpaceInBytes = driveInfo.FreeSpaceInBytes;
            TotalSpaceInBytes = driveInfo.TotalSpaceInBytes;
        }

        public string DisplayName { get; }
        public long FreeSpaceInBytes { get; }
        public long TotalSpaceInBytes { get; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (SetProperty(ref _isSelected, value))
                {
                    RaisePropertyChanged(nameof(ShowSSDWarning));
                    _owner?.StartShreddingCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public bool IsSSD
        {
            get { return _isSSD; }
            set
            {
                SetProperty(ref _isSSD, value);
                RaisePropertyChanged(nameof(ShowSSDWarning));
            }
        }

        public bool IsSystem
        {
            get { return _isSystem; }
            set { SetProperty(ref _isSystem, value); }
        }

        public bool HideSSDWarning
        {
            get { return _hideSSDWarning; }
            set
            {
                SetProperty(ref _hideSSDWarning, value);
                RaisePropertyChanged(nameof(ShowSSDWarning));
            }
        }

        public bool ShowSSDWarning => IsSSD && IsSelected && !HideSSDWarning;

        /// <summary>The drive letter: "D" for a first path "D:\".</summary>
        public string Drive => Paths.First().Substring(0, 1);

        public string[] Paths => _driveInfo.Paths;

        public SpywareOptionInfo DriveInfo => _driveInfo;
    }
}
