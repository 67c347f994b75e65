/*
 * Wraps one SpywareOptionInfo as a bindable list item for drive shredding. The constructor copies
 * the name, registry key, drive flag and space figures into fields, and the setters raise change
 * notifications through Prism's SetProperty. Paths and the drive letter are not copied; they are
 * read from the wrapped object on each access.
 */
using System.Linq;
using System.Reactive;
using Prism.Commands;
using Prism.Mvvm;
using Services.Models.Antispyware;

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

        /// <summary>
        /// _isSSD and _isSystem are not set by the constructor, so they stay false until a caller
        /// assigns them.
        /// </summary>
        private bool _isSSD;

        private bool _isSystem;
        private SpywareOptionInfo _appInfo;

        /// <summary>
        /// The argument is dereferenced directly, so null throws here; a new item starts unselected
        /// and enabled.
        /// </summary>
        public DriveForShredSimpleViewModel(SpywareOptionInfo spywareInfo)
        {
            _appInfo = spywareInfo;
            _displayName = spywareInfo.DisplayName;
            _isDriveOption = spywareInfo.IsDriveOption;
            _regKey = spywareInfo.RegistrySettingsKey;
            _freeSpaceInBytes = spywareInfo.FreeSpaceInBytes;
            _totalSpaceInBytes = spywareInfo.TotalSpaceInBytes;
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
            set { SetProperty(ref _isSelected, value); }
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
            set
            {
                SetProperty(ref _freeSpaceInBytes, value);
            }
        }

        public long TotalSpaceInBytes
        {
            get { return _totalSpaceInBytes; }
            set
            {
                SetProperty(ref _totalSpaceInBytes, value);
            }
        }

        public bool IsDriveOption
        {
            get { return _isDriveOption; }
            // The constructor writes the backing field directly, so no change notification is
            // raised for the initial value.
            private set
            {
                SetProperty(ref _isDriveOption, value);
            }
        }

        public string Drive
        {
            get
            {
                // Returns the first character of the first path, e.g. "C:\" gives "C". This throws
                // if Paths is null or empty, or if the first path is an empty string.
                return Paths.First().Substring(0, 1);
            }
        }

        public string[] Paths
        {
            // Read from the wrapped object on every access instead of being cached.
            get { return DriveInfo.Paths; }
        }

        public SpywareOptionInfo DriveInfo
        {
            get
            {
                return _appInfo;
            }
        }
    }
}
