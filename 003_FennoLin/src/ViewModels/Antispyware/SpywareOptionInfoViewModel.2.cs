/*
 * Wraps one SpywareOptionInfo for a selectable list. The name, drive flag and registry key are
 * copied at construction, while Paths and Drive read through to the wrapped object. The selection
 * state is persisted by writing every IsSelected assignment to the option's registry setting.
 */
namespace FennoLin.ViewModels.Antispyware
{
    using System.Linq;
    using Prism.Mvvm;
    using Services.Models.Antispyware;
    using Services.Utils;

    public class SpywareOptionInfoViewModel : BindableBase
    {
        private string _displayName;

        private string _regKey;

        private bool _isSelected;

        private bool _isEnabled;

        private bool _isDriveOption;

        private SpywareOptionInfo _appInfo;

        public SpywareOptionInfoViewModel(SpywareOptionInfo spywareInfo, bool isProductActivated)
        {
            this._appInfo = spywareInfo;
            this._displayName = spywareInfo.DisplayName;
            this._isDriveOption = spywareInfo.IsDriveOption;
            this._regKey = spywareInfo.RegistrySettingsKey;

            // Setting through the property, not the field, means the setter also writes the value
            // back to the registry key; when the product is not activated, the value written is
            // false.
            this.IsSelected = isProductActivated ? RegistryUtils.GetRegistrySettingValue(this._regKey, true, true) : false;
            // Assigned to the field, so no change notification is raised for IsEnabled during
            // construction.
            this._isEnabled = true;
        }

        public string DisplayName
        {
            get
            {
                return this._displayName;
            }
            set
            {
                this.SetProperty(ref this._displayName, value);
            }
        }

        public string RegistryKey
        {
            get
            {
                return this._regKey;
            }
            set
            {
                this.SetProperty(ref this._regKey, value);
            }
        }

        public bool IsSelected
        {
            get
            {
                return this._isSelected;
            }
            set
            {
                // The registry write follows on every set, even when SetProperty found the value
                // unchanged.
                this.SetProperty(ref this._isSelected, value);

                RegistryUtils.SetRegistrySettingValue(this.RegistryKey, value);
            }
        }

        public bool IsEnabled
        {
            get
            {
                return this._isEnabled;
            }
            set
            {
                this.SetProperty(ref this._isEnabled, value);
            }
        }

        public bool IsDriveOption
        {
            get
            {
                return this._isDriveOption;
            }
            private set
            {
                this.SetProperty(ref this._isDriveOption, value);
            }
        }
        
        public string Drive
        {
            get
            {
                // Takes the first letter of the first path, e.g. "C" for a path starting "C:\"; an
                // empty Paths array makes First throw InvalidOperationException.
                return this.Paths.First().Substring(0, 1);
            }
        }

        public string[] Paths
        {
            get
            {
                return this.SpywareInfo.Paths;
            }
        }

        private SpywareOptionInfo SpywareInfo
        {
            get
            {
                return this._appInfo;
            }
        }
    }
}
