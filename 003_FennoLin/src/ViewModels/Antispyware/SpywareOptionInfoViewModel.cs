/*
 * Wraps one SpywareOptionInfo as a selectable scan option for binding. The option's checked state
 * is stored in a registry setting named by the option's key. When the product is activated, the
 * saved value is loaded at construction. Otherwise the option starts unchecked. Every set of
 * IsSelected writes back to the registry. Drive and Paths read the wrapped info's path list on
 * each get.
 */
using Prism.Mvvm;
using Services.Models.Antispyware;
using Services.Utils;
using System.Linq;

namespace FennoLin.ViewModels.Antispyware
{
  public class SpywareOptionInfoViewModel : BindableBase
  {
    private string _displayName;
    private string _regKey;
    private bool _isSelected;
    private bool _isEnabled;
    private bool _isDriveOption;
    private readonly SpywareOptionInfo _appInfo;

    public SpywareOptionInfoViewModel(SpywareOptionInfo spywareInfo, bool isProductActivated)
    {
      _appInfo = spywareInfo;
      _displayName = spywareInfo.DisplayName;
      _isDriveOption = spywareInfo.IsDriveOption;
      _regKey = spywareInfo.RegistrySettingsKey;
      // Goes through the IsSelected setter, not the field, so the value is written to the registry
      // during construction. When the product is not activated, the stored setting becomes false.
      IsSelected = isProductActivated ? RegistryUtils.GetRegistrySettingValue(_regKey, true, true) : false;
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
      set 
      { 
        SetProperty(ref _isSelected, value);
        RegistryUtils.SetRegistrySettingValue(RegistryKey, value);
      }
    }

    public bool IsEnabled
    {
      get { return _isEnabled; }
      set { SetProperty(ref _isEnabled, value); }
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
        // Returns the first character of the first path, so "C:\Users" gives "C". Paths must be
        // non-empty, with a non-empty first entry.
        return Paths.First().Substring(0, 1);
      }
    }

    public string[] Paths
    {
      get { return SpywareInfo.Paths; }
    }

    private SpywareOptionInfo SpywareInfo
    {
      get { return _appInfo; }
    }
  }
}
