/* Reads and writes the per-user values under the product's registry key
   (HKEY_CURRENT_USER\Software\DraleRel). Values are strings; flags are "1" or "0", as the
   service reads them. Each write is flushed at once, so the next reader sees it. */
using System;
using System.Globalization;
using Microsoft.Win32;
using Services.Definitions;

namespace Services.Settings
{
    public static class ProductKey
    {
        /// <summary>The key under HKEY_CURRENT_USER; tests point it at a key of their own.</summary>
        public static string KeyPath { get; set; } = Constants.REGISTRY_MAIN_KEY;

        public static string Read(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                var value = key?.GetValue(name);
                return value is string[] lines ? String.Join("\n", lines) : value?.ToString();
            }
        }

        public static string[] ReadLines(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                var value = key?.GetValue(name);
                if (value == null)
                    return null;
                return value as string[] ?? value.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        public static void Write(string name, string value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.SetValue(name, value ?? "");
                key.Flush();
            }
        }

        public static void WriteLines(string name, string[] lines)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.SetValue(name, lines ?? new string[0], RegistryValueKind.MultiString);
                key.Flush();
            }
        }

        public static void Delete(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(KeyPath, true))
            {
                key?.DeleteValue(name, false);
                key?.Flush();
            }
        }

        public static string FromBool(bool value)
        {
            return value ? "1" : "0";
        }

        public static bool ToBool(string text, bool fallback)
        {
            if (String.IsNullOrWhiteSpace(text))
                return fallback;
            text = text.Trim();
            if (text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase))
                return true;
            if (text == "0" || text.Equals("false", StringComparison.OrdinalIgnoreCase))
                return false;
            return fallback;
        }

        public static int ToInt(string text, int fallback)
        {
            int value;
            return Int32.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        public static long ToLong(string text, long fallback)
        {
            long value;
            return Int64.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }
    }
}
