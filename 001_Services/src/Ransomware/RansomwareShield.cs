/*
 * The Ransomware Shield's files and folder rules, shared by the app and the service: settings and
 * the event log under the data folder, the folders it protects (the user's own folders are merged
 * in by the app, because the service runs under another account), and the antivirus that runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using Services.Admin;
using Services.Utils;

namespace Services.Ransomware
{
    public class RansomwareShield
    {
        public const int MaxEvents = 500;

        public class Antivirus
        {
            public bool DefenderActive { get; set; }
            public string OtherAvNote { get; set; }
        }

        public static string Root => Path.Combine(ProtectionHost.DataRoot, "Ransomware");
        static string SettingsFile => Path.Combine(Root, "settings.json");
        static string EventsFile => Path.Combine(Root, "events.json");

        public static bool AlertOnly => new RansomwareShield().LoadSettings().AlertOnly;

        public ShieldSettings LoadSettings() => ProtectionHost.ReadJson<ShieldSettings>(SettingsFile) ?? new ShieldSettings();

        public void SaveSettings(ShieldSettings settings) => ProtectionHost.WriteJson(SettingsFile, settings);

        /// <summary>Newest first.</summary>
        public List<ShieldEvent> LoadEvents() => ProtectionHost.ReadJson<List<ShieldEvent>>(EventsFile) ?? new List<ShieldEvent>();

        public void AddEvent(ShieldEvent e)
        {
            var list = LoadEvents();
            list.Insert(0, e);
            ProtectionHost.WriteJson(EventsFile, list.Take(MaxEvents).ToList());
        }

        /// <summary>The folders that are watched: the saved ones that are there and local.</summary>
        public List<string> EffectiveFolders(ShieldSettings settings)
        {
            return settings.Folders.Where(f => !PathProbe.Skip(f) && Directory.Exists(f))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>A drive root, the Windows folder or the program folders are too busy to guard.</summary>
        public static bool CanProtect(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder) || PathProbe.IsNetwork(folder) || !Directory.Exists(folder)) return false;
            string full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            if (Path.GetPathRoot(full).TrimEnd(Path.DirectorySeparatorChar) == full || full.Length == 0) return false;
            foreach (var sf in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                string busy = Environment.GetFolderPath(sf);
                if (busy.Length > 0 && (full.Equals(busy, StringComparison.OrdinalIgnoreCase)
                    || full.StartsWith(busy + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) return false;
            }
            return true;
        }

        public static void AddFolder(ShieldSettings settings, string folder)
        {
            settings.Removed.RemoveAll(f => f.Equals(folder, StringComparison.OrdinalIgnoreCase));
            if (!settings.Folders.Contains(folder, StringComparer.OrdinalIgnoreCase)) settings.Folders.Add(folder);
        }

        public static void RemoveFolder(ShieldSettings settings, string folder)
        {
            settings.Folders.RemoveAll(f => f.Equals(folder, StringComparison.OrdinalIgnoreCase));
            if (!settings.Removed.Contains(folder, StringComparer.OrdinalIgnoreCase)) settings.Removed.Add(folder);
        }

        /// <summary>Adds the signed-in user's documents, desktop and pictures, unless taken off.</summary>
        public static void MergeAppUserFolders()
        {
            var shield = new RansomwareShield();
            var s = shield.LoadSettings();
            int before = s.Folders.Count;
            foreach (var sf in new[] { Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.Desktop, Environment.SpecialFolder.MyPictures })
            {
                string f = Environment.GetFolderPath(sf);
                if (f.Length > 0 && !s.Removed.Contains(f, StringComparer.OrdinalIgnoreCase) && CanProtect(f)) AddFolder(s, f);
            }
            if (s.Folders.Count != before) shield.SaveSettings(s);
        }

        /// <summary>Reads Windows Security Center; without it no antivirus is known.</summary>
        public static Antivirus GetAntivirus()
        {
            var av = new Antivirus();
            try
            {
                using (var searcher = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct"))
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        string name = mo["displayName"] as string;
                        // Bits 12-13 of productState are 01 while the product is on.
                        bool on = ((Convert.ToUInt32(mo["productState"]) >> 12) & 3) == 1;
                        if (!on) continue;
                        if (name != null && name.IndexOf("Defender", StringComparison.OrdinalIgnoreCase) >= 0) av.DefenderActive = true;
                        else av.OtherAvNote = name;
                    }
            }
            catch (Exception) { }
            return av;
        }
    }
}
