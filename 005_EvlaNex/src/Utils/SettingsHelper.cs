/*
 * Stores and reads named values under one fixed registry key, splitting the path into hive and
 * subkey on every call. Reads convert the raw value to the requested type and fall back to
 * default(T) on any failure; writes create the subkey when needed and report success as a bool.
 * Both share GetRegistryRootKey to turn the hive name into a RegistryKey.
 */
using Microsoft.Win32;
using System;
using FennoLin.ViewModels.AppUpdate;
using Services;

namespace EvlaNex.Utils
{
    public static class SettingsHelper
    {
        #region Constants 
        private static readonly string REGISTRY_PATH = @"HKEY_CURRENT_USER\Software\DraleRel";
        #endregion

        #region Public 
        public static T GetValue<T>(string keyName)
        {
            // parse registry key to root and subkey
            var splitKeys = REGISTRY_PATH.Split('\\');
            string rootKeyName = splitKeys[0];
            // Joins everything after the first segment, so a path HKEY_CURRENT_USER\Software\X
            // gives root HKEY_CURRENT_USER and subkey Software\X.
            string subKeyName = string.Join(@"\", splitKeys, 1, splitKeys.Length - 1);


            // get value as specific type
            try
            {
                var rootKey = GetRegistryRootKey(rootKeyName);
                if (rootKey == null)
                {
                    return default(T);
                }

                // Opened read-only; a missing subkey reads as default(T) for every name.
                using (var subKey = rootKey.OpenSubKey(subKeyName))
                {
                    if (subKey == null)
                    {
                        return default(T);
                    }

                    var value = subKey.GetValue(keyName);
                    if (value == null)
                    {
                        return default(T);
                    }

                    // Convert.ChangeType lets a value stored as the string 2024 come back as int
                    // 2024; a failed conversion lands in the catch and also yields default(T),
                    // e.g. null for string, 0 for int.
                    return (T)System.Convert.ChangeType(value, typeof(T));
                }
            }
            catch (Exception)
            {
                return default(T);
            }
        }


        public static string GetValue(string keyName)
        {
            return GetValue<string>(keyName);
        }

        public static bool SetValue<T>(string keyName, T value)
        {
            // parse registry key to root and subkey
            var splitKeys = REGISTRY_PATH.Split('\\');
            string rootKeyName = splitKeys[0];
            string subKeyName = string.Join(@"\", splitKeys, 1, splitKeys.Length - 1);


            // set value
            try
            {
                var rootKey = GetRegistryRootKey(rootKeyName);
                if (rootKey == null)
                {
                    return false;
                }

                // CreateSubKey opens the key for writing and creates it when missing, so the first
                // write succeeds even before any value exists.
                using (var subKey = rootKey.CreateSubKey(subKeyName))
                {
                    if (subKey == null)
                    {
                        return false;
                    }

                    // The registry kind follows the runtime type of value: an int is stored as a
                    // DWORD, a string as a string.
                    subKey.SetValue(keyName, value);

                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }            
        }
        #endregion

        #region Private 
        private static RegistryKey GetRegistryRootKey(string rootKeyName)
        {
            switch (rootKeyName.ToUpper())
            {
                case "HKEY_CURRENT_USER":
                case "HKCU":
                    return Registry.CurrentUser;

                case "HKLM":
                case "HKEY_LOCAL_MACHINE":
                    return Registry.LocalMachine;

                case "HKEY_CLASSES_ROOT":
                case "HKCR":
                    return Registry.ClassesRoot;

                case "HKEY_USERS":
                case "HKU":
                    return Registry.Users;

                case "HKCC":
                case "HKEY_CURRENT_CONFIG":
                    return Registry.CurrentConfig;

                default:
                    return null;
            }
        }
        #endregion
    }
}
