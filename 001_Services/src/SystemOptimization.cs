/*
 * The Windows settings the system and internet optimizations suggest. Each optimization holds the
 * registry values it would set (hive, key, value name and the value it recommends) with the text
 * that says what the change does; "backup" is an action (a restore point before the changes) with
 * nothing to put back. The background-apps optimization has one value per app that Windows lets
 * run in the background, read from the registry each time the list is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Services.Localization;
using Services.WindowsRepair;

namespace Services
{
    public class SystemOptimization
    {
        const string BackgroundApps = @"Software\Microsoft\Windows\CurrentVersion\BackgroundAccessApplications";

        public string Key { get; set; }
        public List<Setting> Settings { get; } = new List<Setting>();

        /// <summary>One value the optimization sets, or (Run set) one action it takes.</summary>
        public class Setting
        {
            public string Key { get; set; }
            public string Hive { get; set; }
            public string Path { get; set; }
            public string Name { get; set; }
            public object Want { get; set; }
            public RegistryValueKind Kind { get; set; } = RegistryValueKind.DWord;
            public string Text { get; set; }
            public Func<bool> Run { get; set; }
        }

        /// <summary>Every optimization, the background apps as found in the registry now.</summary>
        public static List<SystemOptimization> All()
        {
            var system = new SystemOptimization { Key = "system" };
            system.Settings.Add(new Setting { Key = "menudelay", Hive = "HKCU", Path = @"Control Panel\Desktop", Name = "MenuShowDelay", Want = "100", Kind = RegistryValueKind.String, Text = Loc.T("Scan.SysOpt.Line.MenuDelay") });
            system.Settings.Add(new Setting { Key = "disablenotify", Hive = "HKCU", Path = @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", Name = "SubscribedContent-338389Enabled", Want = 0, Text = Loc.T("Scan.SysOpt.Line.Tips") });
            system.Settings.Add(new Setting { Key = "continuity", Hive = "HKCU", Path = @"Software\Microsoft\Windows\CurrentVersion\CDP", Name = "CdpSessionUserAuthzPolicy", Want = 0, Text = Loc.T("Scan.SysOpt.Line.Continuity") });
            system.Settings.Add(new Setting { Key = "showhidden", Hive = "HKCU", Path = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", Name = "Hidden", Want = 1, Text = Loc.T("Scan.SysOpt.Line.ShowHidden") });
            var backup = new SystemOptimization { Key = "backup" };
            backup.Settings.Add(new Setting { Key = "backup", Text = Loc.T("Scan.SysOpt.Line.Backup"), Run = () => WindowsRepairService.CreateRestorePoint("DraleRel: before optimizing Windows") });
            var network = new SystemOptimization { Key = "network" };
            network.Settings.Add(new Setting { Key = "netspeed", Hive = "HKLM", Path = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", Name = "NetworkThrottlingIndex", Want = -1, Text = Loc.T("Scan.NetOpt.Line.Throttling") });
            var bg = new SystemOptimization { Key = "background" };
            List<string> apps;
            try { apps = OptionalTweaks.Registry.SubKeyNames("HKCU", BackgroundApps); }
            catch (Exception) { apps = new List<string>(); }
            foreach (var app in apps.OrderBy(a => a, StringComparer.OrdinalIgnoreCase))
                bg.Settings.Add(new Setting { Key = "bg:" + app, Hive = "HKCU", Path = BackgroundApps + @"\" + app, Name = "Disabled", Want = 1,
                    Text = Loc.F("Scan.NetOpt.Line.Background", AppName(app)) });
            return new List<SystemOptimization> { backup, system, network, bg };
        }

        // "Microsoft.WindowsMaps_8wekyb3d8bbwe" -> "WindowsMaps".
        static string AppName(string package)
        {
            var name = package.Split('_')[0];
            var dot = name.LastIndexOf('.');
            return dot >= 0 && dot < name.Length - 1 ? name.Substring(dot + 1) : name;
        }
    }
}
