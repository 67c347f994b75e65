/*
 * Reads the Windows "app mode" choice (light or dark) from the user's personalisation settings.
 */
using Microsoft.Win32;
using System;

namespace Services.Utils
{
    public static class WindowsTheme
    {
        private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

        /// <summary>True when Windows is set to dark mode for apps; light when unset or unreadable.</summary>
        public static bool AppsUseDarkTheme()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey))
                {
                    var value = key?.GetValue("AppsUseLightTheme");
                    return value != null && Convert.ToInt32(value) == 0;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
