/*
 * Looks through the installed-programs lists (the Uninstall keys of the machine, both registry
 * views, and of the user) for programs whose name marks them as bundled "app tools" (toolbars,
 * optimizers, driver updaters...). Each hit says whether it is really still installed: its folder
 * or its uninstaller is still on disk; otherwise only a stray list entry is left.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Services.Utils
{
    public class LegacyAppSweep
    {
        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        public class StrayApp
        {
            public string Name { get; set; }
            public string Publisher { get; set; }
            public string InstallLocation { get; set; }
            public string UninstallString { get; set; }
            /// <summary>The list entry, as "HIVE\path".</summary>
            public string RegistryKey { get; set; }
            public bool IsInstalled { get; set; }
        }

        /// <summary>The lists read: hive, view and key path.</summary>
        public List<Tuple<RegistryHive, RegistryView, string>> Lists { get; set; } = new List<Tuple<RegistryHive, RegistryView, string>>
        {
            Tuple.Create(RegistryHive.LocalMachine, RegistryView.Registry64, UninstallKey),
            Tuple.Create(RegistryHive.LocalMachine, RegistryView.Registry32, UninstallKey),
            Tuple.Create(RegistryHive.CurrentUser, RegistryView.Default, UninstallKey),
        };

        public List<StrayApp> FindStray(IEnumerable<string> keywords)
        {
            var words = (keywords ?? Enumerable.Empty<string>()).Where(w => !string.IsNullOrWhiteSpace(w)).Select(w => w.Trim()).ToList();
            var found = new List<StrayApp>();
            if (words.Count == 0) return found;
            foreach (var list in Lists)
            {
                try
                {
                    using (var hive = RegistryKey.OpenBaseKey(list.Item1, list.Item2))
                    using (var root = hive.OpenSubKey(list.Item3, false))
                    {
                        if (root == null) continue;
                        foreach (var sub in root.GetSubKeyNames())
                        {
                            using (var entry = root.OpenSubKey(sub, false))
                            {
                                var app = Read(entry, words);
                                if (app == null || found.Any(f => string.Equals(f.Name, app.Name, StringComparison.OrdinalIgnoreCase))) continue;
                                app.RegistryKey = (list.Item1 == RegistryHive.LocalMachine ? "HKEY_LOCAL_MACHINE\\" : "HKEY_CURRENT_USER\\") + list.Item3 + "\\" + sub;
                                found.Add(app);
                            }
                        }
                    }
                }
                catch (Exception) { }   // a list that cannot be read is skipped
            }
            return found;
        }

        /// <summary>A visible program whose name contains one of the words, or null.</summary>
        private static StrayApp Read(RegistryKey entry, List<string> words)
        {
            var name = entry?.GetValue("DisplayName") as string;
            if (string.IsNullOrWhiteSpace(name)) return null;
            // Windows components and updates of other programs are not programs of their own
            if (Convert.ToInt32(entry.GetValue("SystemComponent") ?? 0) == 1 || entry.GetValue("ParentKeyName") != null) return null;
            if (!words.Any(w => name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)) return null;
            var app = new StrayApp
            {
                Name = name.Trim(),
                Publisher = entry.GetValue("Publisher") as string,
                InstallLocation = (entry.GetValue("InstallLocation") as string)?.Trim().Trim('"'),
                UninstallString = entry.GetValue("UninstallString") as string,
            };
            var uninstaller = ExePath(app.UninstallString);
            app.IsInstalled = (!string.IsNullOrEmpty(app.InstallLocation) && Directory.Exists(app.InstallLocation))
                || (uninstaller != null && File.Exists(uninstaller));
            return app;
        }

        /// <summary>The program path of a command line: the quoted part, or everything up to ".exe".</summary>
        internal static string ExePath(string command)
        {
            if (string.IsNullOrWhiteSpace(command)) return null;
            var c = command.Trim();
            if (c.StartsWith("\""))
            {
                int end = c.IndexOf('"', 1);
                return end > 1 ? c.Substring(1, end - 1) : null;
            }
            int exe = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            return exe > 0 ? c.Substring(0, exe + 4) : c;
        }
    }
}
