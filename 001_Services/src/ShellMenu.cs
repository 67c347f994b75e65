/*
 * The right-click menu entries (shell extension context-menu handlers) of files, folders, the
 * folder background and drives, for this user and all users, in the 64- and 32-bit views. An
 * entry is turned off the way Windows provides: its class id is listed under Shell
 * Extensions\Blocked (machine-wide, so it needs admin rights); the value is kept in the Rescue
 * Center first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Services.Localization;
using Services.Rescue;
using Services.TrustRating;

namespace Services
{
    public static class ShellMenu
    {
        public const string BlockedKey = @"Software\Microsoft\Windows\CurrentVersion\Shell Extensions\Blocked";

        /// <summary>The classes whose right-click menu is read, in this order.</summary>
        public static readonly string[] Classes = { "*", "AllFilesystemObjects", "Directory", "Directory\\Background", "Folder", "Drive" };

        /// <summary>
        /// Every handler found. classes: the classes to read (null: Classes); rate gives the trust of an
        /// existing file; exists tells whether a file is there (null: File.Exists); both: read the 32-bit view too.
        /// </summary>
        public static List<ShellMenuEntry> Read(RealRegistry reg, IEnumerable<string> classes, Func<string, TrustResult> rate, Func<string, bool> exists, bool both)
        {
            exists = exists ?? System.IO.File.Exists;
            var entries = new List<ShellMenuEntry>();
            var blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var hive in new[] { "HKLM", "HKCU" })
                try { blocked.UnionWith(reg.ValueNames(hive, BlockedKey)); } catch (Exception) { }
            foreach (var hive in new[] { "HKLM", "HKCU" })
                foreach (var is32 in both ? new[] { false, true } : new[] { false })
                {
                    var root = is32 ? @"Software\Classes\WOW6432Node" : @"Software\Classes";
                    foreach (var cls in classes ?? Classes)
                    {
                        var path = root + "\\" + cls + @"\shellex\ContextMenuHandlers";
                        List<string> names;
                        try { names = reg.SubKeyNames(hive, path); } catch (Exception) { continue; }
                        foreach (var name in names)
                        {
                            var keyPath = path + "\\" + name;
                            var clsid = IsClsid(name) ? name : reg.GetString(hive, keyPath, "");
                            if (!IsClsid(clsid)) continue;
                            var file = ServerFile(reg, hive, root, clsid);
                            var missing = !string.IsNullOrEmpty(file) && !exists(file);
                            entries.Add(new ShellMenuEntry
                            {
                                Name = IsClsid(name) ? (ClassName(reg, hive, root, clsid) ?? name) : name,
                                Clsid = clsid,
                                Root = hive,
                                Is32 = is32,
                                Where = cls,
                                KeyPath = keyPath,
                                File = file,
                                FileMissing = missing,
                                Trust = missing || string.IsNullOrEmpty(file) || rate == null ? null : rate(file),
                                Off = blocked.Contains(clsid),
                            });
                        }
                    }
                }
            return entries;
        }

        /// <summary>
        /// The rows of the right-click menu tab: Windows' own handlers (files under the Windows
        /// folder) left out, one row per handler and place, by name.
        /// </summary>
        public static List<ShellMenuEntry> ForTab(List<ShellMenuEntry> entries)
        {
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            return entries
                .Where(e => string.IsNullOrEmpty(windows) || string.IsNullOrEmpty(e.File)
                    || !e.File.StartsWith(windows.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                .GroupBy(e => e.Root + "|" + e.Is32 + "|" + e.Where + "|" + e.Clsid, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>Where the entry shows: on files, folders, the folder background, drives.</summary>
        public static string WhereText(ShellMenuEntry e)
        {
            switch (e.Where)
            {
                case "*": return Loc.T("Optimize.Startup.Shell.Where.Files");
                case "AllFilesystemObjects": return Loc.T("Optimize.Startup.Shell.Where.FilesAndFolders");
                case "Directory": case "Folder": return Loc.T("Optimize.Startup.Shell.Where.Folders");
                case "Directory\\Background": return Loc.T("Optimize.Startup.Shell.Where.Background");
                case "Drive": return Loc.T("Optimize.Startup.Shell.Where.Drives");
                default: return e.Where;
            }
        }

        /// <summary>The badge of an entry whose file is gone.</summary>
        public static string BadgeToken(ShellMenuEntry e)
        {
            return e.FileMissing ? "Missing" : null;
        }

        /// <summary>Blocks (off true) or unblocks the entry's class id; null when done, else the message to show.</summary>
        public static string SetOff(RealRegistry reg, ShellMenuEntry e, bool off, RescueCenter rescue)
        {
            RescueTransaction t = null;
            try
            {
                try
                {
                    t = rescue?.Begin("startup", Loc.F("Optimize.Startup.Shell.RescueTitle", e.Name));
                    t?.KeepRegistryValue(reg.FullPath("HKLM", BlockedKey), e.Clsid);
                }
                catch (Exception) { t?.Discard(); t = null; }
                if (off) reg.SetValue("HKLM", BlockedKey, e.Clsid, e.Name ?? "", RegistryValueKind.String);
                else
                {
                    reg.DeleteValue("HKLM", BlockedKey, e.Clsid);
                    // A block this user set himself would keep the entry off.
                    reg.DeleteValue("HKCU", BlockedKey, e.Clsid);
                }
                t?.Commit();
                e.Off = off;
                return null;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException || ex is IOException)
            {
                t?.Discard();
                return Loc.F("Optimize.Startup.Shell.WriteFailed", e.Name, ex.Message);
            }
        }

        private static bool IsClsid(string s)
        {
            return !string.IsNullOrEmpty(s) && s.StartsWith("{") && Guid.TryParse(s, out _);
        }

        private static string ServerFile(RealRegistry reg, string hive, string root, string clsid)
        {
            // A class registered for this user only may keep its server in the machine's classes.
            foreach (var h in hive == "HKCU" ? new[] { "HKCU", "HKLM" } : new[] { "HKLM" })
            {
                var file = reg.GetString(h, root + @"\CLSID\" + clsid + @"\InprocServer32", "");
                if (!string.IsNullOrWhiteSpace(file)) return Environment.ExpandEnvironmentVariables(file.Trim().Trim('"'));
            }
            return null;
        }

        private static string ClassName(RealRegistry reg, string hive, string root, string clsid)
        {
            foreach (var h in hive == "HKCU" ? new[] { "HKCU", "HKLM" } : new[] { "HKLM" })
            {
                var name = reg.GetString(h, root + @"\CLSID\" + clsid, "");
                if (!string.IsNullOrWhiteSpace(name)) return name;
            }
            return null;
        }
    }
}
