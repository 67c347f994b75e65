/*
 * Stores the user's language choice as a value under the app's key in HKEY_CURRENT_USER.
 * No value means the app follows the Windows display language.
 */
using Microsoft.Win32;
using Services.Definitions;

namespace Services.Localization
{
    public class RegistryLanguageSetting
    {
        private const string ValueName = "Language";

        /// <summary>The stored language code, or null when none is stored.</summary>
        public string Read()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(Constants.REGISTRY_MAIN_KEY))
            {
                var code = key?.GetValue(ValueName) as string;
                return string.IsNullOrWhiteSpace(code) ? null : code.Trim();
            }
        }

        /// <summary>Stores the code; null removes the value, so the Windows language is used again.</summary>
        public void Write(string code)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(Constants.REGISTRY_MAIN_KEY))
            {
                if (string.IsNullOrWhiteSpace(code)) key.DeleteValue(ValueName, false);
                else key.SetValue(ValueName, code, RegistryValueKind.String);
            }
        }
    }
}
