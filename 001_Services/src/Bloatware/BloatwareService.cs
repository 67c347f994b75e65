/*
 * Finds preinstalled programs among the installed ones: store apps that come with Windows, trial
 * and offer software, and the PC maker's own utilities. Each is listed with its size, whether it
 * starts with Windows and when it was last opened (from UserAssist), and can be removed: store apps
 * through their package, desktop programs through their quiet uninstall command.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Services.Model.Uninstaller;
using Services.Uninstaller;
using Services.Usage;

namespace Services.Bloatware
{
    public class BloatwareService
    {
        const string UserAssistKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist";
        static readonly TimeSpan RemoveTimeout = TimeSpan.FromMinutes(10);

        /// <summary>Store packages Windows puts on that people rarely keep, by package name prefix.</summary>
        static readonly string[] WindowsApps =
        {
            "Microsoft.BingNews", "Microsoft.BingWeather", "Microsoft.BingFinance", "Microsoft.BingSports",
            "Microsoft.GetHelp", "Microsoft.Getstarted", "Microsoft.MicrosoftSolitaireCollection",
            "Microsoft.People", "Microsoft.SkypeApp", "Microsoft.WindowsFeedbackHub", "Microsoft.XboxApp",
            "Microsoft.ZuneMusic", "Microsoft.ZuneVideo", "Microsoft.MixedReality.Portal", "Microsoft.Microsoft3DViewer",
            "Microsoft.MicrosoftOfficeHub", "Microsoft.Office.OneNote", "Microsoft.WindowsMaps", "Microsoft.YourPhone",
            "Microsoft.Todos", "Microsoft.PowerAutomateDesktop", "Clipchamp.Clipchamp", "MicrosoftTeams",
        };

        /// <summary>Games, trials and offers that arrive preinstalled, by name fragment.</summary>
        static readonly string[] Trials =
        {
            "CandyCrush", "Candy Crush", "BubbleWitch", "FarmHeroes", "Disney", "Spotify", "Netflix", "TikTok",
            "McAfee", "Norton Security", "Norton 360", "WildTangent", "ExpressVPN", "Dropbox promotion",
            "Booking.com", "Amazon Alexa", "Office 365 trial", "Microsoft 365 - ",
        };

        /// <summary>PC makers whose own utilities come preinstalled.</summary>
        static readonly string[] Makers = { "HP", "Hewlett", "Dell", "Lenovo", "ASUS", "ASUSTeK", "Acer", "MSI", "Micro-Star", "Toshiba", "Dynabook", "Samsung", "Huawei", "Fujitsu", "Sony" };

        /// <summary>Words that mark a maker's program as a utility rather than a driver.</summary>
        static readonly string[] MakerUtilities = { "Support Assist", "SupportAssist", "Jumpstart", "Welcome", "Documentation", "Registration", "Recovery Media", "Vantage", "Care Center", "Quick Access", "Update Service", "Connection Manager", "Display Control", "Support Assistant", "Sure Sense", "Smart App", "Digital Delivery", "Product Registration", "Customer Experience", "Power Manager", "Audio Wizard" };

        /// <summary>The autostart targets, normalized as LastUsedRules.NormalizePath does.</summary>
        public Func<List<string>> StartupFiles { private get; set; } = () => new List<string>();
        public Func<string, long> FolderSize { private get; set; } = MeasureFolder;

        private readonly UninstallerService _uninstaller = new UninstallerService(null);

        public List<BloatApp> Scan()
        {
            var startup = new HashSet<string>((StartupFiles() ?? new List<string>()).Where(s => s != null), StringComparer.OrdinalIgnoreCase);
            var userAssist = ReadUserAssist();
            var found = new List<BloatApp>();

            foreach (var app in _uninstaller.GetInstalledMetroApps() ?? new List<InstalledAppModel>())
            {
                var package = app.RegistryKey ?? app.Name ?? "";
                string group = Trials.Any(t => package.IndexOf(t.Replace(" ", ""), StringComparison.OrdinalIgnoreCase) >= 0) ? "trials"
                    : WindowsApps.Any(w => package.StartsWith(w + "_", StringComparison.OrdinalIgnoreCase)) ? "windows" : null;
                if (group == null) continue;
                // UserAssist names a store app by its family name, "Name_publisherid!App".
                var parts = package.Split('_');
                var family = parts.Length > 1 ? parts[0] + "_" + parts[parts.Length - 1] : package;
                found.Add(Make(app, group, "Windows", true, LastUse(userAssist, k => k.StartsWith(family, StringComparison.OrdinalIgnoreCase)), startup));
            }

            foreach (var app in _uninstaller.GetInstalledApps() ?? new List<InstalledAppModel>())
            {
                var group = DesktopGroup(app);
                if (group == null) continue;
                var folder = LastUsedRules.NormalizePath(app.Path);
                found.Add(Make(app, group, "PC maker", false,
                    folder == null ? null : LastUse(userAssist, k => LastUsedRules.IsUnder(LastUsedRules.NormalizePath(k), folder)), startup));
            }
            return found;
        }

        /// <summary>"trials" for trial and offer software, "maker" for a PC maker's utility, else null.</summary>
        internal static string DesktopGroup(InstalledAppModel app)
        {
            var name = app.Name ?? "";
            if (Trials.Any(t => name.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0)) return "trials";
            var publisher = app.Publisher ?? "";
            bool byMaker = Makers.Any(m => publisher.StartsWith(m, StringComparison.OrdinalIgnoreCase)
                && (publisher.Length == m.Length || !char.IsLetter(publisher[m.Length])));
            if (byMaker && MakerUtilities.Any(u => name.IndexOf(u, StringComparison.OrdinalIgnoreCase) >= 0)) return "maker";
            return null;
        }

        private BloatApp Make(InstalledAppModel app, string group, string source, bool store, DateTime? lastUsed, HashSet<string> startup)
        {
            var folder = LastUsedRules.NormalizePath(app.Path);
            return new BloatApp
            {
                Name = app.Name,
                Group = group,
                Source = source,
                IsStore = store,
                Folder = app.Path,
                App = app,
                Detail = app.Publisher ?? "",
                LastUsed = lastUsed,
                SizeBytes = app.Path == null ? 0 : FolderSize(app.Path),
                StartsWithWindows = folder != null && startup.Any(s => LastUsedRules.IsUnder(s, folder)),
            };
        }

        private static DateTime? LastUse(List<KeyValuePair<string, DateTime>> userAssist, Func<string, bool> matches)
        {
            var times = userAssist.Where(e => matches(e.Key)).Select(e => e.Value).ToList();
            return times.Count == 0 ? (DateTime?)null : times.Max();
        }

        /// <summary>Removes each app and tells, per app, whether it is gone afterwards.</summary>
        public List<Tuple<BloatApp, bool>> Remove(List<BloatApp> apps)
        {
            var results = new List<Tuple<BloatApp, bool>>();
            foreach (var app in apps)
            {
                bool gone = false;
                try
                {
                    var command = app.IsStore
                        ? new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -Command \"Remove-AppxPackage -Package '" + app.App?.RegistryKey + "'\"")
                        : QuietCommand(app.App);
                    if (command != null)
                    {
                        command.UseShellExecute = false;
                        command.CreateNoWindow = true;
                        using (var p = Process.Start(command))
                            p?.WaitForExit((int)RemoveTimeout.TotalMilliseconds);
                        gone = !(app.IsStore ? _uninstaller.GetInstalledMetroApps() : _uninstaller.GetInstalledApps()).Contains(app.App);
                    }
                }
                catch (Exception) { }
                results.Add(Tuple.Create(app, gone));
            }
            return results;
        }

        /// <summary>The silent uninstall: the entry's own quiet command, the installer's /qn, or /S for the common setup makers.</summary>
        private static ProcessStartInfo QuietCommand(InstalledAppModel app)
        {
            var info = app?.UninstallInfo;
            if (info == null || string.IsNullOrEmpty(info.UninstallExePath)) return null;
            var args = info.UninstallParams ?? "";
            if (info.UninstallExePath.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0) args += " /qn /norestart";
            else if (args.IndexOf("/S", StringComparison.OrdinalIgnoreCase) < 0) args += " /S";
            return new ProcessStartInfo(info.UninstallExePath, args.Trim());
        }

        public static long MeasureFolder(string folder)
        {
            return UninstallerService.ComputeSize(folder);
        }

        /// <summary>
        /// The programs the user started from Explorer and the Start menu, with the time of the last
        /// start: UserAssist's value names are ROT13, known folders appear as their ids, and the
        /// time is the FILETIME at byte 60 of the value.
        /// </summary>
        public static List<KeyValuePair<string, DateTime>> ReadUserAssist()
        {
            var result = new List<KeyValuePair<string, DateTime>>();
            try
            {
                using (var root = Registry.CurrentUser.OpenSubKey(UserAssistKey))
                {
                    if (root == null) return result;
                    foreach (var guid in root.GetSubKeyNames())
                        using (var count = root.OpenSubKey(guid + "\\Count"))
                        {
                            if (count == null) continue;
                            foreach (var valueName in count.GetValueNames())
                            {
                                var data = count.GetValue(valueName) as byte[];
                                if (data == null || data.Length < 68) continue;
                                long fileTime = BitConverter.ToInt64(data, 60);
                                if (fileTime <= 0) continue;
                                result.Add(new KeyValuePair<string, DateTime>(KnownFolders(Rot13(valueName)), DateTime.FromFileTime(fileTime)));
                            }
                        }
                }
            }
            catch (Exception) { }
            return result;
        }

        internal static string Rot13(string s)
        {
            var chars = s.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                if (c >= 'a' && c <= 'z') chars[i] = (char)('a' + (c - 'a' + 13) % 26);
                else if (c >= 'A' && c <= 'Z') chars[i] = (char)('A' + (c - 'A' + 13) % 26);
            }
            return new string(chars);
        }

        private static string KnownFolders(string path)
        {
            var map = new Dictionary<string, Environment.SpecialFolder>
            {
                { "{6D809377-6AF0-444B-8957-A3773F02200E}", Environment.SpecialFolder.ProgramFiles },
                { "{7C5A40EF-A0FB-4BFC-874A-C0F2E0B9FA8E}", Environment.SpecialFolder.ProgramFilesX86 },
                { "{F38BF404-1D43-42F2-9305-67DE0B28FC23}", Environment.SpecialFolder.Windows },
                { "{1AC14E77-02E7-4E5D-B744-2EB1AE5198B7}", Environment.SpecialFolder.System },
                { "{D65231B0-B2F1-4857-A4CE-A8E7C6EA7D27}", Environment.SpecialFolder.SystemX86 },
            };
            foreach (var entry in map)
                if (path.StartsWith(entry.Key, StringComparison.OrdinalIgnoreCase))
                    return Environment.GetFolderPath(entry.Value) + path.Substring(entry.Key.Length);
            return path;
        }
    }
}
