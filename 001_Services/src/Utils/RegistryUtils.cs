/*
 * Reads and writes the app's own settings in the registry (HKCU\Software\DraleRel, the install
 * values under HKLM), keeps the ignored file and folder list, adds and removes the Explorer
 * context menu entries, and answers a few questions about Windows: the default browser, Edge,
 * the recycle bin folder.
 */
using Microsoft.Win32;
using Services.Definitions;
using Services.Settings;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace Services.Utils
{
    public static class RegistryUtils
    {
        private const string IgnoredFilesKey = "IgnoredFiles";
        private const string InstallPathValue = "InstallPath";
        private const string InstallDateValue = "InstallDate";
        private const string ShredderMenuName = "DraleRelShred";
        private const string UninstallMenuName = "DraleRelUninstall";

        /// <summary>The per-user settings key, under HKEY_CURRENT_USER.</summary>
        public static string SettingsKey { get; set; } = Constants.REGISTRY_MAIN_KEY;

        /// <summary>Where the Explorer menu entries go, under HKEY_CURRENT_USER.</summary>
        public static string ClassesKey { get; set; } = @"Software\Classes\";

        /// <summary>
        /// A value from the app's settings key, converted to T; default(T) when it is missing or
        /// cannot be converted. localMachine reads the install key under HKLM instead.
        /// </summary>
        public static T GetRegistryKeyValue<T>(object name, bool localMachine = false)
        {
            object raw;
            if (localMachine)
                raw = ReadMachineValue(Convert.ToString(name));
            else
                using (var key = Registry.CurrentUser.OpenSubKey(SettingsKey))
                    raw = key?.GetValue(Convert.ToString(name));
            return ConvertTo(raw, default(T));
        }

        /// <summary>
        /// An app value: the user's own setting when there is one, else the value the installer
        /// left under HKLM; default(T) when neither exists.
        /// </summary>
        public static T GetFennoLinRegistryKeyValue<T>(string name)
        {
            string valueName = name;
            object raw;
            using (var key = Registry.CurrentUser.OpenSubKey(SettingsKey))
                raw = key?.GetValue(valueName);
            if (raw == null)
                raw = ReadMachineValue(valueName);
            return ConvertTo(raw, default(T));
        }

        /// <summary>Writes a string value to the app's settings key, creating the key if needed.</summary>
        public static void SetRegistryKeyValue(object name, string value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(SettingsKey))
                key.SetValue(Convert.ToString(name), value ?? "", RegistryValueKind.String);
        }

        /// <summary>
        /// A setting, converted to T. defaultValue is given when the setting was never stored,
        /// valueOnError when it is stored but cannot be read as a T or the key cannot be opened.
        /// </summary>
        public static T GetRegistrySettingValue<T>(string name, T defaultValue, T valueOnError = default(T))
        {
            if (name == null)
                return defaultValue;
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(SettingsKey))
                {
                    var raw = key?.GetValue(name);
                    if (raw == null)
                        return defaultValue;
                    return ConvertTo(raw, valueOnError);
                }
            }
            catch (Exception)
            {
                return valueOnError;
            }
        }

        /// <summary>
        /// Reads many settings through one open key. Null names are skipped, and a name whose value is
        /// missing is left out, so the caller can tell it apart and read it alone.
        /// </summary>
        public static Dictionary<string, T> GetRegistrySettingValues<T>(IEnumerable<string> names, T valueOnError)
        {
            var result = new Dictionary<string, T>();
            using (var key = Registry.CurrentUser.OpenSubKey(SettingsKey))
            {
                if (key == null)
                    return result;
                foreach (var name in names.Where(n => n != null).Distinct())
                {
                    var raw = key.GetValue(name);
                    if (raw != null)
                        result[name] = ConvertTo(raw, valueOnError);
                }
            }
            return result;
        }

        /// <summary>Stores a setting as its string form; flags as "1"/"0", the form the service reads.</summary>
        public static void SetRegistrySettingValue(string name, object value)
        {
            string text = value is bool flag ? ProductKey.FromBool(flag) : Convert.ToString(value, CultureInfo.InvariantCulture);
            using (var key = Registry.CurrentUser.CreateSubKey(SettingsKey))
                key.SetValue(name, text ?? "", RegistryValueKind.String);
        }

        /// <summary>Removes the whole stored list of ignored files and folders.</summary>
        public static void ClearIgnoredFilesSettings()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(SettingsKey, true))
                key?.DeleteSubKeyTree(IgnoredFilesKey, false);
        }

        /// <summary>Stores the ignored files and folders, one numbered value each.</summary>
        public static void SaveIgnoredFilesSettings(List<string> paths)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(SettingsKey + "\\" + IgnoredFilesKey))
            {
                int next = key.GetValueNames().Length;
                foreach (var path in paths)
                    key.SetValue((next++).ToString(CultureInfo.InvariantCulture), path, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// The stored ignored files and folders in the order they were saved; existingOnly drops the
        /// paths that are no longer on disk.
        /// </summary>
        public static List<string> GetIgnoredFilesSettings(bool existingOnly)
        {
            var paths = new List<string>();
            using (var key = Registry.CurrentUser.OpenSubKey(SettingsKey + "\\" + IgnoredFilesKey))
            {
                if (key == null)
                    return paths;
                foreach (var name in key.GetValueNames().OrderBy(n => int.TryParse(n, out int i) ? i : int.MaxValue))
                {
                    var path = key.GetValue(name) as string;
                    if (string.IsNullOrEmpty(path))
                        continue;
                    if (!existingOnly || File.Exists(path) || Directory.Exists(path))
                        paths.Add(path);
                }
            }
            return paths;
        }

        /// <summary>The folder the installer put the app in, or null when it left no record.</summary>
        public static string GetFennoLinInstallPath()
        {
            return ReadMachineValue(InstallPathValue) as string;
        }

        /// <summary>
        /// When the app was installed: the installer's record, else the install folder's creation
        /// time, else now.
        /// </summary>
        public static DateTime GetFennoLinInstallDate()
        {
            var raw = ReadMachineValue(InstallDateValue);
            if (raw is long ticks)
                return new DateTime(ticks);
            if (raw != null && DateTime.TryParse(raw.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed))
                return parsed;
            var path = GetFennoLinInstallPath();
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                return Directory.GetCreationTime(path);
            return DateTime.Now;
        }

        /// <summary>
        /// The user's default web browser as a lower-case short name ("chrome", "firefox", "edge",
        /// "opera", "brave", "vivaldi", "internetexplorer"), or "" when it cannot be told.
        /// </summary>
        public static string GetDefaultBrowser()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice"))
                {
                    var progId = (key?.GetValue("ProgId") as string ?? "").ToLowerInvariant();
                    if (progId.Contains("chrome")) return "chrome";
                    if (progId.Contains("firefox")) return "firefox";
                    if (progId.Contains("msedge") || progId.Contains("appxq0fevzme2pys62n3e0fbqa7peapykr8v")) return "edge";
                    if (progId.Contains("opera")) return "opera";
                    if (progId.Contains("brave")) return "brave";
                    if (progId.Contains("vivaldi")) return "vivaldi";
                    if (progId.StartsWith("ie.")) return "internetexplorer";
                }
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>True when Chromium Edge is installed for the machine or for this user.</summary>
        public static bool IsEdgeInstalled()
        {
            const string appPath = @"Software\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe";
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(appPath) ?? Registry.CurrentUser.OpenSubKey(appPath))
                    if (key?.GetValue("") is string exe && File.Exists(exe))
                        return true;
            }
            catch (Exception)
            {
            }
            return new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles }
                .Select(f => Environment.GetFolderPath(f))
                .Any(f => f.Length > 0 && File.Exists(Path.Combine(f, @"Microsoft\Edge\Application\msedge.exe")));
        }

        /// <summary>This user's recycle bin folder on the system drive.</summary>
        public static string GetRecycleBinPath()
        {
            string drive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
            return Path.Combine(drive, "$Recycle.Bin", WindowsIdentity.GetCurrent().User.Value);
        }

        /// <summary>Adds "Shred with DraleRel" to the Explorer menu of files and folders.</summary>
        public static void CreateShredderContextMenu()
        {
            string command = "\"" + AppExe() + "\" --shredfile \"%1\"";
            foreach (var target in new[] { @"*\shell\", @"Directory\shell\" })
                CreateMenu(target + ShredderMenuName, "Shred with " + Constants.FennoLinAppName, command);
        }

        /// <summary>Removes the shredder menu; throwOnError passes registry failures on.</summary>
        public static void RemoveShredderContextMenu(bool throwOnError)
        {
            foreach (var target in new[] { @"*\shell\", @"Directory\shell\" })
                RemoveMenu(target + ShredderMenuName, throwOnError);
        }

        /// <summary>True when the shredder entry is on the Explorer menu of files and folders.</summary>
        public static bool IsShredderContextMenuRegistered()
        {
            return new[] { @"*\shell\", @"Directory\shell\" }.All(t => MenuExists(t + ShredderMenuName));
        }

        /// <summary>Adds "Uninstall with DraleRel" to the Explorer menu of programs and shortcuts.</summary>
        public static void CreateUninstallContextMenu()
        {
            string command = "\"" + AppExe() + "\" --uninstallfile \"%1\"";
            foreach (var target in new[] { @"exefile\shell\", @"lnkfile\shell\" })
                CreateMenu(target + UninstallMenuName, "Uninstall with " + Constants.FennoLinAppName, command);
        }

        /// <summary>Removes the uninstall menu; throwOnError passes registry failures on.</summary>
        public static void RemoveUninstallContextMenu(bool throwOnError)
        {
            foreach (var target in new[] { @"exefile\shell\", @"lnkfile\shell\" })
                RemoveMenu(target + UninstallMenuName, throwOnError);
        }

        /// <summary>True when the uninstall entry is on the Explorer menu of programs and shortcuts.</summary>
        public static bool IsUninstallContextMenuRegistered()
        {
            return new[] { @"exefile\shell\", @"lnkfile\shell\" }.All(t => MenuExists(t + UninstallMenuName));
        }

        private static bool MenuExists(string keyPath)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(ClassesKey + keyPath + @"\command"))
                return key?.GetValue("") != null;
        }

        private static void CreateMenu(string keyPath, string text, string command)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(ClassesKey + keyPath))
            {
                key.SetValue("", text);
                key.SetValue("Icon", AppExe());
                using (var cmd = key.CreateSubKey("command"))
                    cmd.SetValue("", command);
            }
        }

        private static void RemoveMenu(string keyPath, bool throwOnError)
        {
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(ClassesKey + keyPath, false);
            }
            catch (Exception)
            {
                if (throwOnError)
                    throw;
            }
        }

        private static string AppExe()
        {
            return Path.Combine(GetFennoLinInstallPath() ?? AppDomain.CurrentDomain.BaseDirectory, Constants.FennoLinAppFileName);
        }

        // The installer writes to the 32-bit view on 64-bit Windows; both views are tried.
        private static object ReadMachineValue(string name)
        {
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                try
                {
                    using (var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var key = hive.OpenSubKey(Constants.REGISTRY_MAIN_KEY))
                    {
                        var raw = key?.GetValue(name);
                        if (raw != null)
                            return raw;
                    }
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        private static T ConvertTo<T>(object raw, T fallback)
        {
            if (raw == null)
                return fallback;
            if (raw is T same)
                return same;
            try
            {
                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                if (type == typeof(bool))
                {
                    // Flags are stored as "1"/"0" (the service's form); "True"/"False" read too.
                    string text = raw.ToString();
                    bool asTrue = ProductKey.ToBool(text, true), asFalse = ProductKey.ToBool(text, false);
                    return asTrue == asFalse ? (T)(object)asTrue : fallback;
                }
                if (type.IsEnum)
                    return (T)Enum.Parse(type, raw.ToString(), true);
                var converter = TypeDescriptor.GetConverter(type);
                if (raw is string s && converter.CanConvertFrom(typeof(string)))
                    return (T)converter.ConvertFromInvariantString(s);
                return (T)Convert.ChangeType(raw, type, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return fallback;
            }
        }
    }
}
