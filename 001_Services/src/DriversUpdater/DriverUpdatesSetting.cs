/* Whether the optional driver updates Windows Update offers are ticked for installing by default;
   kept under the product's registry key, off until the user turns it on. */
using System;
using Microsoft.Win32;
using Services.Definitions;

namespace Services.DriversUpdater
{
    public static class DriverUpdatesSetting
    {
        const string ValueName = "DriverUpdatesAlwaysInclude";

        public static bool AlwaysInclude
        {
            get
            {
                try
                {
                    using (var key = Registry.CurrentUser.OpenSubKey(Constants.REGISTRY_MAIN_KEY))
                        return key?.GetValue(ValueName) is int on && on == 1;
                }
                catch (Exception) { return false; }
            }
        }

        public static void Set(bool on)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(Constants.REGISTRY_MAIN_KEY))
                key.SetValue(ValueName, on ? 1 : 0, RegistryValueKind.DWord);
        }
    }
}
