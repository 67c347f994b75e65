/* The programs whose updates the user chose to ignore, kept by name (any letter case) under the
   product's registry key. */
using System;
using Microsoft.Win32;
using Services.Definitions;

namespace Services.SoftwareUpdater
{
    public static class IgnoredSoftwareUpdates
    {
        const string KeyPath = Constants.REGISTRY_MAIN_KEY + @"\IgnoredSoftwareUpdates";

        public static void Set(string name, bool ignored)
        {
            if (string.IsNullOrEmpty(name)) return;
            using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                if (ignored) key.SetValue(name.ToLowerInvariant(), 1, RegistryValueKind.DWord);
                else key.DeleteValue(name.ToLowerInvariant(), false);
            }
        }

        public static bool IsIgnored(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(KeyPath))
                    return key?.GetValue(name.ToLowerInvariant()) != null;
            }
            catch (Exception) { return false; }
        }
    }
}
