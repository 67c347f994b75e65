/*
 * Wraps one AppInfo as a selectable scan setting whose IsSelected state lives in a registry
 * setting named by the app's key. It is read once at construction and written back on every later
 * assignment.
 */
namespace FennoLin.ViewModels.AppScanner
{
    using Prism.Mvvm;
    using Services.Models.AppCleaner;
    using Services.Utils;

    public class AppScanSettingViewModel : BindableBase
    {
        private string _appName;

        private string _regKey;

        private bool _isSelected;

        private AppInfo _appInfo;

        public AppScanSettingViewModel(AppInfo appInfo)
        {
            this._appInfo = appInfo;
            this._appName = appInfo.AppName;
            this._regKey = appInfo.RegsitrySettingsKey;
            // Assigned to the field rather than IsSelected, so constructing the object reads the
            // registry without writing to it.
            this._isSelected = RegistryUtils.GetRegistrySettingValue(this._regKey, true, true);
        }

        public string AppName
        {
            get
            {
                return this._appName;
            }
            set
            {
                this.SetProperty(ref this._appName, value);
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
                this.SetProperty(ref this._isSelected, value);

                // Runs on every set, also when SetProperty saw no change, so the registry always
                // receives the assigned value.
                RegistryUtils.SetRegistrySettingValue(this.RegistryKey, value);
            }
        }

        public AppInfo AppInfo
        {
            get
            {
                return this._appInfo;
            }
        }
    }
}
