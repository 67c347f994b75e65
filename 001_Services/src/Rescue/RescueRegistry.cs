/* Opens a registry key given by its full path ("HKEY_CURRENT_USER\Software\..."), for the Rescue Center's registry steps. */
using System;
using Microsoft.Win32;

namespace Services.Rescue
{
    public static class RescueRegistry
    {
        public static RegistryKey Open(string fullPath, bool writable)
        {
            int cut = fullPath.IndexOf('\\');
            string hive = cut < 0 ? fullPath : fullPath.Substring(0, cut);
            string sub = cut < 0 ? "" : fullPath.Substring(cut + 1);
            RegistryKey root;
            switch (hive.ToUpperInvariant())
            {
                case "HKEY_CURRENT_USER": case "HKCU": root = Registry.CurrentUser; break;
                case "HKEY_LOCAL_MACHINE": case "HKLM": root = Registry.LocalMachine; break;
                case "HKEY_CLASSES_ROOT": case "HKCR": root = Registry.ClassesRoot; break;
                case "HKEY_USERS": case "HKU": root = Registry.Users; break;
                default: throw new ArgumentException("Unknown registry hive: " + hive);
            }
            return writable ? root.CreateSubKey(sub) : root.OpenSubKey(sub);
        }
    }
}
