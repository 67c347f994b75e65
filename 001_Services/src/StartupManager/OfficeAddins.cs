/*
 * Office add-ins: read from each app's Addins keys (per user, all users, 32-bit all users), with
 * the file from the add-in's manifest or its COM class, whether Office's resiliency list turned it
 * off, whether policy manages it, and the last load time Office recorded. Turning one on or off
 * writes its LoadBehavior (3 loads at startup, 2 is off), kept in the Rescue Center first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Services.Rescue;
using Services.TrustRating;

namespace Services.StartupManager
{
    public static class OfficeAddins
    {
        public static string[] Apps { get; } = { "Word", "Excel", "PowerPoint", "Outlook" };

        private static readonly string[] Versions = { "16.0", "15.0" };

        private static readonly string[][] Places =
        {
            new[] { "HKCU", @"Software\Microsoft\Office\{0}\Addins" },
            new[] { "HKLM", @"Software\Microsoft\Office\{0}\Addins" },
            new[] { "HKLM", @"Software\WOW6432Node\Microsoft\Office\{0}\Addins" },
        };

        public static List<OfficeAddin> Read(RealRegistryTree reg, Func<string, TrustResult> rate)
        {
            var all = new List<OfficeAddin>();
            foreach (var app in Apps)
            {
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var place in Places)
                {
                    var keyPath = string.Format(place[1], app);
                    foreach (var progId in reg.SubKeyNames(place[0], keyPath))
                    {
                        if (!seen.Add(progId)) continue;
                        var path = keyPath + "\\" + progId;
                        var manifest = reg.GetValue(place[0], path, "Manifest") as string;
                        var x = new OfficeAddin
                        {
                            App = app,
                            ProgId = progId,
                            Root = place[0],
                            KeyPath = path,
                            Name = reg.GetValue(place[0], path, "FriendlyName") as string ?? progId,
                            Kind = manifest != null ? "VSTO add-in" : "COM add-in",
                            LoadBehavior = reg.GetValue(place[0], path, "LoadBehavior") is int lb ? lb : 0,
                        };
                        x.File = manifest != null ? ManifestFile(manifest) : ComFile(reg, progId);
                        x.DisabledByOffice = x.File != null && DisabledByResiliency(reg, app, x.File);
                        x.ManagedByPolicy = Versions.Any(v => reg.ValueNames("HKCU", @"Software\Policies\Microsoft\Office\" + v + "\\" + app + @"\Resiliency\AddinList")
                            .Contains(progId, StringComparer.OrdinalIgnoreCase));
                        x.LoadMs = LoadTime(reg, app, progId);
                        x.Trust = x.File != null && rate != null ? rate(x.File) : null;
                        all.Add(x);
                    }
                }
            }
            return all;
        }

        /// <summary>Load times are worth a column only when Office recorded one for some add-in.</summary>
        public static bool ShowLoadTimes(List<OfficeAddin> all)
        {
            return all != null && all.Any(a => a.LoadMs.HasValue);
        }

        /// <summary>Turns the add-in on (loads at startup) or off; null when done, else what went wrong.</summary>
        public static string SetOn(RealRegistryTree reg, OfficeAddin x, bool on, RescueCenter rescue)
        {
            if (x.ManagedByPolicy) return Localization.Loc.T("Engine.Office.Managed");
            int value = on ? 3 : 2;
            try
            {
                var tx = rescue?.Begin("startup", (on ? "Turned on " : "Turned off ") + x.Name);
                tx?.KeepRegistryValue(reg.FullPath(x.Root, x.KeyPath), "LoadBehavior");
                reg.SetValue(x.Root, x.KeyPath, "LoadBehavior", value, RegistryValueKind.DWord);
                tx?.Commit();
                x.LoadBehavior = value;
                return null;
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is System.Security.SecurityException || e is IOException)
            {
                return e.Message;
            }
        }

        // "file:///C:/Program Files/X/AddIn.vsto|vstolocal" gives C:\Program Files\X\AddIn.vsto.
        private static string ManifestFile(string manifest)
        {
            var m = manifest.Split('|')[0].Trim();
            try { return m.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(m).LocalPath : m; }
            catch (UriFormatException) { return m; }
        }

        // ProgId -> CLSID -> InprocServer32; a managed add-in names mscoree.dll there and its own file in CodeBase.
        private static string ComFile(RealRegistryTree reg, string progId)
        {
            var clsid = reg.GetValue("HKCR", progId + @"\CLSID", "") as string;
            if (string.IsNullOrEmpty(clsid)) return null;
            var server = @"CLSID\" + clsid + @"\InprocServer32";
            var file = reg.GetValue("HKCR", server, "") as string;
            if (file != null && Path.GetFileName(file).Equals("mscoree.dll", StringComparison.OrdinalIgnoreCase))
            {
                var codeBase = reg.GetValue("HKCR", server, "CodeBase") as string;
                if (!string.IsNullOrEmpty(codeBase)) file = ManifestFile(codeBase);
            }
            return string.IsNullOrEmpty(file) ? null : Environment.ExpandEnvironmentVariables(file.Trim('"'));
        }

        // Office lists the add-ins it turned off as binary values that hold the file path in UTF-16.
        private static bool DisabledByResiliency(RealRegistryTree reg, string app, string file)
        {
            foreach (var v in Versions)
            {
                var path = @"Software\Microsoft\Office\" + v + "\\" + app + @"\Resiliency\DisabledItems";
                foreach (var name in reg.ValueNames("HKCU", path))
                {
                    if (reg.GetValue("HKCU", path, name) is byte[] data
                        && Encoding.Unicode.GetString(data).IndexOf(file, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            return false;
        }

        // AddInLoadTimes holds, per add-in, a count of 32-bit load times in milliseconds followed by the times; the last one counts.
        private static int? LoadTime(RealRegistryTree reg, string app, string progId)
        {
            foreach (var v in Versions)
            {
                var path = @"Software\Microsoft\Office\" + v + "\\" + app + @"\AddInLoadTimes";
                var name = reg.ValueNames("HKCU", path).FirstOrDefault(n => n.Equals(progId, StringComparison.OrdinalIgnoreCase));
                if (name == null || !(reg.GetValue("HKCU", path, name) is byte[] data) || data.Length < 8)
                    continue;
                int count = Math.Min(BitConverter.ToInt32(data, 0), data.Length / 4 - 1);
                if (count > 0) return BitConverter.ToInt32(data, count * 4);
            }
            return null;
        }
    }
}
