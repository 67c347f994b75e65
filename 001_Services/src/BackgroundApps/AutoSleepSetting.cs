/*
 * The Auto-Sleep switch: on when the product's registry key holds AutoSleep = 1.
 */
using System;
using Microsoft.Win32;
using Services.Definitions;

namespace Services.BackgroundApps
{
    public static class AutoSleepSetting
    {
        public const string ValueName = "AutoSleep";

        public static bool IsOn
        {
            get
            {
                try
                {
                    using (var key = Registry.CurrentUser.OpenSubKey(Constants.REGISTRY_MAIN_KEY))
                        return Convert.ToInt32(key?.GetValue(ValueName) ?? 0) == 1;
                }
                catch (Exception) { return false; }
            }
        }
    }
}
