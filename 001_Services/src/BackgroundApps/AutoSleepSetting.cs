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

        public static bool IsOn => Flag(ValueName);

        /// <summary>True when the product's registry key holds 1 under the name.</summary>
        internal static bool Flag(string valueName)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(Constants.REGISTRY_MAIN_KEY))
                    return Convert.ToInt32(key?.GetValue(valueName) ?? 0) == 1;
            }
            catch (Exception) { return false; }
        }
    }
}
