/*
 * The one-off notice that quarantined files were put back because the definitions no longer call
 * them spyware. Add counts restored files; the count waits under the product's registry key until
 * the notice has been shown.
 */
using System;
using Microsoft.Win32;
using Services.Definitions;

namespace Services.Antispyware
{
    public static class RestoreNotice
    {
        const string ValueName = "RestoredSinceNotice";

        /// <summary>Files restored since the notice was last shown.</summary>
        public static int Pending()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(Constants.REGISTRY_MAIN_KEY, false))
            {
                int n;
                return int.TryParse(key?.GetValue(ValueName)?.ToString(), out n) ? n : 0;
            }
        }

        public static void Add(int restored)
        {
            if (restored <= 0) return;
            using (var key = Registry.CurrentUser.CreateSubKey(Constants.REGISTRY_MAIN_KEY))
                key.SetValue(ValueName, (Pending() + restored).ToString(), RegistryValueKind.String);
        }

        public static void MarkShown()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(Constants.REGISTRY_MAIN_KEY))
                key.DeleteValue(ValueName, false);
        }
    }
}
