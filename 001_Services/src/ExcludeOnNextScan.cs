/*
 * The driver offers the user left out of the next scan, kept under the product's registry key;
 * Clear forgets them once Windows Update has answered again.
 */
using Microsoft.Win32;
using Services.Definitions;

namespace Services
{
    public static class ExcludeOnNextScan
    {
        const string ValueName = "ExcludeOnNextScan";

        public static void Clear()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(Constants.REGISTRY_MAIN_KEY, true))
                key?.DeleteValue(ValueName, false);
        }
    }
}
