/*
 * Represents one custom scan location, either a file or a folder, whose selected state is kept as
 * a registry setting. The constructor strips the stored-key form if it is given and derives the
 * display name and registry key from the path. It then reads IsSelected from the registry, and
 * every later change to IsSelected writes straight back.
 */
using System;
using System.IO;
using Prism.Mvvm;
using Services.Utils;

namespace FennoLin.ViewModels
{
    public class CustomScanLocationViewModel : BindableBase
    {
        private string _displayName;
        private string _fullPath;
        private bool _isSelected;
        private string _registryKey;

        private bool _isFile;
        private string _registryPrefix;


        public CustomScanLocationViewModel(string pathOrRegKey, bool isFile, string prefix)
        {
            _registryPrefix = prefix;
            var path = pathOrRegKey;
            // The input may be a stored key such as "Scan|C:\Data". Split('|')[1] takes the text
            // between the first and second bar, giving "C:\Data".
            if (pathOrRegKey.StartsWith(_registryPrefix))
            {
                path = pathOrRegKey.Split('|')[1];
            }

            FullPath = path;
            if (isFile)
            {
                // Name is the last path segment, so "C:\Data\logs" gives "logs".
                DisplayName = new FileInfo(path).Name;
            }
            else
            {
                DisplayName = new DirectoryInfo(path).Name;
            }

            _isFile= isFile;
            // RegistryKey is set before IsSelected because the IsSelected setter writes under it.
            // Assigning IsSelected here also writes the value just read back to the registry.
            RegistryKey = $"{_registryPrefix}{path}";
            IsSelected = RegistryUtils.GetRegistrySettingValue(RegistryKey, true, true);
        }


        public string DisplayName
        {
            get
            {
                return _displayName;
            }

            set
            {
                SetProperty(ref _displayName, value);
            }
        }

        public string FullPath
        {
            get
            {
                return _fullPath;
            }

            set
            {
                SetProperty(ref _fullPath, value);
            }
        }

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }

            // The registry write happens on every set, even when the value is unchanged.
            set
            {
                SetProperty(ref _isSelected, value);
                RegistryUtils.SetRegistrySettingValue(RegistryKey, value);
            }
        }

        public string RegistryKey
        {
            get
            {
                return _registryKey;
            }

            set
            {
                SetProperty(ref _registryKey, value);
            }
        }

        public bool IsFile { get => _isFile; }

        /// <summary>
        /// Changing the prefix later does not rebuild RegistryKey.
        /// </summary>
        public string RegistryPrefix
        {
            get
            {
                return _registryPrefix;
            }

            set
            {
                SetProperty(ref _registryPrefix, value);
            }
        }
    }
}
