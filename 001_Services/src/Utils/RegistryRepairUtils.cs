/*
 * Deletes registry keys and values named by a full path string ("HKEY_LOCAL_MACHINE\Software\X" or
 * "HKLM\Software\X"), as the uninstaller and the leftovers popup hand them over.
 */
using Microsoft.Win32;
using Services.Interfaces;
using System;

namespace Services.Utils
{
    public class RegistryRepairUtils
    {
        private readonly ILog _logger;

        public RegistryRepairUtils(ILog logger)
        {
            _logger = logger;
        }

        /// <summary>The hive a path starts with, or null when the first part names no hive.</summary>
        public static RegistryHive? HiveOf(string root)
        {
            switch ((root ?? "").Trim().ToUpperInvariant())
            {
                case "HKEY_LOCAL_MACHINE": case "HKLM": return RegistryHive.LocalMachine;
                case "HKEY_CURRENT_USER": case "HKCU": return RegistryHive.CurrentUser;
                case "HKEY_CLASSES_ROOT": case "HKCR": return RegistryHive.ClassesRoot;
                case "HKEY_USERS": case "HKU": return RegistryHive.Users;
                case "HKEY_CURRENT_CONFIG": case "HKCC": return RegistryHive.CurrentConfig;
                default: return null;
            }
        }

        /// <summary>Splits "HIVE\sub\path" into its hive and the sub path; throws on an unknown hive.</summary>
        private static RegistryKey BaseKeyOf(string fullPath, out string subPath)
        {
            var path = (fullPath ?? "").Trim().Trim('\\');
            int cut = path.IndexOf('\\');
            var hive = HiveOf(cut < 0 ? path : path.Substring(0, cut));
            if (hive == null)
                throw new ArgumentException("Unknown registry hive in " + fullPath);
            subPath = cut < 0 ? "" : path.Substring(cut + 1).Trim('\\');
            return RegistryKey.OpenBaseKey(hive.Value, RegistryView.Default);
        }

        /// <summary>Opens the key a full path names; null when it does not exist. The caller disposes it.</summary>
        public RegistryKey OpenSubKeyByString(string fullPath, bool writable)
        {
            string sub;
            var baseKey = BaseKeyOf(fullPath, out sub);
            if (sub.Length == 0) return baseKey;
            using (baseKey)
                return baseKey.OpenSubKey(sub, writable);
        }

        /// <summary>Deletes the key and everything below it; a key that is already gone is left alone.</summary>
        public void DeleteRegistryKey(string fullPath)
        {
            string sub;
            using (var baseKey = BaseKeyOf(fullPath, out sub))
            {
                // a whole hive is never deleted
                if (sub.Length == 0) return;
                baseKey.DeleteSubKeyTree(sub, false);
            }
            _logger?.Info("[Registry repair] key deleted: " + fullPath);
        }

        /// <summary>Deletes one value of a key; a missing key or value is left alone.</summary>
        public void DeleteRegistryValue(string fullPath, string valueName)
        {
            using (var key = OpenSubKeyByString(fullPath, true))
            {
                if (key == null) return;
                key.DeleteValue(valueName ?? "", false);
            }
            _logger?.Info("[Registry repair] value deleted: " + fullPath + " | " + valueName);
        }
    }
}
