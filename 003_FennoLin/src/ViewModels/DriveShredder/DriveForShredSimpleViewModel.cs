/*
 * Wraps one SpywareOptionInfo that describes a drive, so a shredder screen can bind to its name,
 * free and total space and selection flags. The constructor copies the name, key, drive flag and
 * space figures once, so later changes to the info object do not reach those properties. Paths and
 * DriveInfo read through to the wrapped object on every get. Items start unselected and enabled,
 * and IsSSD and IsSystem stay false until a caller sets them. Selection is held only in memory and
 * is never written to the registry.
 */
using Prism.Mvvm;
using Services.Models.Antispyware;
using System.Linq;

namespace FennoLin.ViewModels.DriveShredder
{
    internal class DriveForShredSimpleViewModel : BindableBase
    {
        private string _displayName;
        private string _regKey;
        private long _freeSpaceInBytes;
        private long _totalSpaceInBytes;
        private bool _isSelected;
        private bool _isEnabled;
        private bool _isDriveOption;
        private bool _isSSD;
        private bool _isSystem;
        /// <summary>
        /// Kept so that Paths and DriveInfo can read the source object directly; every other
        /// property works from the values copied in the constructor.
        /// </summary>
        private readonly SpywareOptionInfo _appInfo;

        public DriveForShredSimpleViewModel(SpywareOptionInfo spywareInfo)
        {
            _appInfo = spywareInfo;
            _displayName = spywareInfo.DisplayName;
            _isDriveOption = spywareInfo.IsDriveOption;
            _regKey = spywareInfo.RegistrySettingsKey;
            _freeSpaceInBytes = spywareInfo.FreeSpaceInBytes;
            _totalSpaceInBytes = spywareInfo.TotalSpaceInBytes;
            // Each new instance starts cleared, whatever the option was set to before.
            _isSelected = false;
            _isEnabled = true;
        }
        public string DisplayName
        {
            get { return _displayName; }
            set { SetProperty(ref _displayName, value); }
        }
        public string RegistryKey
        {
            get { return _regKey; }
            set { SetProperty(ref _regKey, value); }
        }
        public bool IsSelected
        {
            get { return _isSelected; }
            set { this.SetProperty(ref _isSelected, value); }
        }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { SetProperty(ref _isEnabled, value); }
        }

        public bool IsSSD
        {
            get { return _isSSD; }
            set { SetProperty(ref _isSSD, value); }
        }

        public bool IsSystem
        {
            get { return _isSystem; }
            set { SetProperty(ref _isSystem, value); }
        }

        public long FreeSpaceInBytes
        {
            get { return _freeSpaceInBytes; }
            set { SetProperty(ref _freeSpaceInBytes, value); }
        }

        public long TotalSpaceInBytes
        {
            get { return _totalSpaceInBytes; }
            set { SetProperty(ref _totalSpaceInBytes, value); }
        }

        public bool IsDriveOption
        {
            get { return _isDriveOption; }
            private set { SetProperty(ref _isDriveOption, value); }
        }
        public string Drive
        {
            get
            {
                // Takes the first character of the first path, so "D:\" gives "D". Paths must hold
                // at least one non-empty entry, or First or Substring throws.
                return Paths.First().Substring(0, 1);
            }
        }
        public string[] Paths
        {
            get { return DriveInfo.Paths; }
        }

        public SpywareOptionInfo DriveInfo
        {
            get { return _appInfo; }
        }
    }
}
