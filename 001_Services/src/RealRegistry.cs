/*
 * The registry as the startup screens read and write it: keys named by a hive ("HKLM", "HKCU",
 * "HKCR") and a path. Built with a base key, every hive is read under that key instead (a copy of
 * the hives, as tests make under HKCU).
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Services
{
    public class RealRegistry
    {
        private readonly string _base;

        public RealRegistry() : this(null) { }

        /// <param name="baseKey">A path under HKCU that holds one subkey per hive; null for the real hives.</param>
        public RealRegistry(string baseKey)
        {
            _base = baseKey;
        }

        /// <summary>The full name of the key as the Rescue Center records it ("HKEY_LOCAL_MACHINE\...").</summary>
        public string FullPath(string hive, string path)
        {
            if (_base != null) return @"HKEY_CURRENT_USER\" + _base + @"\" + hive + (string.IsNullOrEmpty(path) ? "" : @"\" + path);
            return Root(hive).Name + (string.IsNullOrEmpty(path) ? "" : @"\" + path);
        }

        public List<string> ValueNames(string hive, string path)
        {
            using (var key = Open(hive, path, false))
                return key == null ? new List<string>() : new List<string>(key.GetValueNames());
        }

        public List<string> SubKeyNames(string hive, string path)
        {
            using (var key = Open(hive, path, false))
                return key == null ? new List<string>() : new List<string>(key.GetSubKeyNames());
        }

        /// <summary>The value as stored (environment variables not expanded); null when key or value is missing.</summary>
        public object GetValue(string hive, string path, string name)
        {
            using (var key = Open(hive, path, false))
                return key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        }

        public string GetString(string hive, string path, string name)
        {
            return GetValue(hive, path, name) as string;
        }

        public void SetValue(string hive, string path, string name, object value, RegistryValueKind kind)
        {
            using (var key = Open(hive, path, true))
                key.SetValue(name, value, kind);
        }

        public void DeleteValue(string hive, string path, string name)
        {
            using (var key = Open(hive, path, false))
                if (key == null || key.GetValue(name) == null) return;
            using (var key = Open(hive, path, true))
                key.DeleteValue(name, false);
        }

        /// <summary>The key, created when writable is true; null when it is missing and only read.</summary>
        public RegistryKey Open(string hive, string path, bool writable)
        {
            if (_base != null)
            {
                var full = _base + @"\" + hive + (string.IsNullOrEmpty(path) ? "" : @"\" + path);
                return writable ? Registry.CurrentUser.CreateSubKey(full) : Registry.CurrentUser.OpenSubKey(full);
            }
            var root = Root(hive);
            if (string.IsNullOrEmpty(path)) return root;
            return writable ? root.CreateSubKey(path) : root.OpenSubKey(path);
        }

        private static RegistryKey Root(string hive)
        {
            switch ((hive ?? "").ToUpperInvariant())
            {
                case "HKLM": case "HKEY_LOCAL_MACHINE": return Registry.LocalMachine;
                case "HKCU": case "HKEY_CURRENT_USER": return Registry.CurrentUser;
                case "HKCR": case "HKEY_CLASSES_ROOT": return Registry.ClassesRoot;
                case "HKU": case "HKEY_USERS": return Registry.Users;
                default: throw new ArgumentException("Unknown registry hive: " + hive);
            }
        }
    }
}
