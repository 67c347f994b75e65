/* The installed programs as Windows lists them under the Uninstall keys (the machine's 64- and
   32-bit lists and the user's), without system components and updates. */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Services.SoftwareUpdater
{
    public class WindowsInstalledPrograms
    {
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string Uninstall32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        private readonly RegistryKey _machine, _user;

        public WindowsInstalledPrograms() : this(Registry.LocalMachine, Registry.CurrentUser)
        {
        }

        public WindowsInstalledPrograms(RegistryKey machine, RegistryKey user)
        {
            _machine = machine;
            _user = user;
        }

        public List<InstalledProgram> List()
        {
            var list = new List<InstalledProgram>();
            Read(list, _machine, Uninstall);
            Read(list, _machine, Uninstall32);
            Read(list, _user, Uninstall);
            return list.GroupBy(p => p.DisplayName + "|" + p.DisplayVersion, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        }

        private static void Read(List<InstalledProgram> list, RegistryKey hive, string path)
        {
            try
            {
                using (var root = hive.OpenSubKey(path, false))
                {
                    if (root == null) return;
                    foreach (var name in root.GetSubKeyNames())
                        using (var key = root.OpenSubKey(name, false))
                        {
                            var display = key?.GetValue("DisplayName") as string;
                            if (string.IsNullOrWhiteSpace(display) || key.GetValue("SystemComponent") is int sc && sc == 1 || key.GetValue("ParentKeyName") != null) continue;
                            list.Add(new InstalledProgram
                            {
                                DisplayName = display.Trim(),
                                DisplayVersion = key.GetValue("DisplayVersion") as string,
                                Publisher = key.GetValue("Publisher") as string,
                                InstallLocation = (key.GetValue("InstallLocation") as string)?.Trim().Trim('"'),
                            });
                        }
                }
            }
            catch (Exception) { }
        }
    }

    public class InstalledProgram
    {
        public string DisplayName { get; set; }
        public string DisplayVersion { get; set; }
        public string Publisher { get; set; }
        public string InstallLocation { get; set; }
    }
}
