/*
 * Binds one AppInfo entry to a checkbox whose state lives in a registry setting named by the
 * entry's key. Depending on the constructor, the state is either read from the registry or taken
 * from the caller. Every later set of IsSelected writes the new value back.
 */
using Prism.Mvvm;
using Services.Models.AppCleaner;
using Services.Utils;

namespace FennoLin.ViewModels.AppScanner
{
    public class AppScanSettingViewModel : BindableBase
    {
        private string _appName;
        private string _regKey;
        private bool _isSelected;
        private readonly AppInfo _appInfo;

        public AppScanSettingViewModel(AppInfo appInfo)
        {
            _appInfo = appInfo;
            _appName = appInfo.AppName;
            _regKey = appInfo.RegsitrySettingsKey;
            // Reads the saved flag for this key through RegistryUtils.
            _isSelected = RegistryUtils.GetRegistrySettingValue(_regKey, true, true);
        }

        /// <summary>
        /// Takes the selection from the caller and does not read the registry. Nothing is written
        /// until IsSelected is set.
        /// </summary>
        public AppScanSettingViewModel(AppInfo appInfo, bool isSelected)
        {
            _appInfo = appInfo;
            _appName = appInfo.AppName;
            _regKey = appInfo.RegsitrySettingsKey;
            _isSelected = isSelected;
        }

        public string AppName
        {
            get { return _appName; }
            set { SetProperty(ref _appName, value); }
        }

        public string RegistryKey
        {
            get { return _regKey; }
            set { SetProperty(ref _regKey, value); }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set 
            { 
                SetProperty(ref _isSelected, value);
                // Writes on every set, even when SetProperty finds the value unchanged. The write
                // goes to the current RegistryKey, so changing that key redirects later writes.
                RegistryUtils.SetRegistrySettingValue(RegistryKey, value);
            }
        }

        public AppInfo AppInfo
        {
            get { return _appInfo; }
        }
    }
}
