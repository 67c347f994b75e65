/*
 * The services of the startup screen: the Windows services (own- or shared-process, no drivers)
 * whose program is not part of Windows, read from the services' registry keys, with how each
 * starts and who published its program.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Services.Definitions;
using Services.Localization;
using Services.TrustRating;

namespace Services
{
    public static class StartupServices
    {
        public const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

        public static List<StartupServiceItem> List()
        {
            using (var root = Registry.LocalMachine.OpenSubKey(ServicesKey, false))
                return root == null ? new List<StartupServiceItem>() : List(root);
        }

        /// <summary>The services under a key laid out as ...\Services (one subkey per service).</summary>
        public static List<StartupServiceItem> List(RegistryKey services)
        {
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var ours = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            var items = new List<StartupServiceItem>();
            foreach (var name in services.GetSubKeyNames())
            {
                try
                {
                    using (var key = services.OpenSubKey(name, false))
                    {
                        if (key == null) continue;
                        // 0x10 own process, 0x20 shared process; drivers are 0x1, 0x2.
                        if (!(key.GetValue("Type") is int type) || (type & 0x30) == 0) continue;
                        if (!(key.GetValue("Start") is int start) || start < 2 || start > 4) continue;
                        var image = key.GetValue("ImagePath") as string;
                        if (string.IsNullOrWhiteSpace(image)) continue;
                        var path = WindwsStartupOptimizerUtils.ExePart(image);
                        if (!string.IsNullOrEmpty(windows) && path.StartsWith(windows.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) continue;
                        var delayed = key.GetValue("DelayedAutostart") is int d && d == 1;
                        var display = key.GetValue("DisplayName") as string;
                        items.Add(new StartupServiceItem
                        {
                            Name = name,
                            DisplayName = string.IsNullOrWhiteSpace(display) || display.StartsWith("@") ? name : display,
                            Path = path,
                            Publisher = PublisherOf(path),
                            KeyPath = key.Name,
                            Start = start,
                            Delayed = delayed,
                            StartText = StartText(start, delayed),
                            StartsWithWindows = start == 2,
                            IsOurs = name.StartsWith(Constants.REGISTRY_APP_NAME, StringComparison.OrdinalIgnoreCase)
                                || string.Equals(Path.GetDirectoryName(path)?.TrimEnd('\\', '/'), ours, StringComparison.OrdinalIgnoreCase),
                        });
                    }
                }
                catch (Exception) { }
            }
            return items.OrderBy(i => i.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        public static string StartText(int start, bool delayed)
        {
            switch (start)
            {
                case 2: return Loc.T(delayed ? "Optimize.Startup.Services.StartDelayed" : "Optimize.Startup.Services.StartAutomatic");
                case 3: return Loc.T("Optimize.Startup.Services.StartManual");
                default: return Loc.T("Optimize.Startup.Services.StartDisabled");
            }
        }

        // The signer when the program is signed, else the company its version information names.
        private static string PublisherOf(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var trust = TrustRatingService.GetTrustRating(path);
                if (trust?.Level == TrustLevel.Signed && !string.IsNullOrEmpty(trust.Publisher)) return trust.Publisher;
                var company = FileVersionInfo.GetVersionInfo(path).CompanyName;
                return string.IsNullOrWhiteSpace(company) ? null : company.Trim();
            }
            catch (Exception) { return null; }
        }
    }
}
