/*
 * Anti-tracking: reads which protections are on, turns them on or off (keeping the old values in
 * the Rescue Center when one is given), and the settings lock, which turns back on what another
 * program turned off and counts how often that happened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using Services.BrowserExtensions;
using Services.Browsers;
using Services.Definitions;
using Services.Rescue;

namespace Services.AntiTracking
{
    public class AntiTrackingService
    {
        public RescueCenter Rescue { get; set; }

        /// <summary>The protections that exist; the built-in list unless replaced.</summary>
        public List<ProtectionDef> Protections { get; set; } = AntiTrackingProtections.All;

        /// <summary>Full registry path the settings' hives stand below instead of the real hives; null for the real ones.</summary>
        public string KeyPrefix { get; set; }

        public string LockFile { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.APP_DATA_FOLDER, "antitracking.json");

        /// <summary>Catalog ids of the installed browsers.</summary>
        public Func<List<string>> InstalledBrowsers { get; set; } = () => BrowserInstalls.Installed().Select(n => BrowserCatalog.ByName(n)?.Id).Where(id => id != null).ToList();

        public List<ProtectionState> GetStates()
        {
            var installed = InstalledBrowsers();
            return Protections.Select(def =>
            {
                var settings = Relevant(def, installed);
                return new ProtectionState
                {
                    Def = def,
                    Applies = settings.Count > 0,
                    On = settings.Count > 0 && settings.All(IsOn),
                    Where = def.IsWindows ? "Windows" : string.Join(" · ", settings.Select(s => BrowserCatalog.Get(s.Browser)?.Name).Distinct())
                };
            }).ToList();
        }

        /// <summary>Turns the protections on or off; the reason, when given, titles the Rescue Center record.</summary>
        public void Set(IEnumerable<string> ids, bool on, string reason)
        {
            var installed = InstalledBrowsers();
            var settings = Protections.Where(p => ids.Contains(p.Id)).SelectMany(p => Relevant(p, installed)).ToList();
            var t = Rescue?.Begin("antitracking", reason ?? string.Join(", ", Protections.Where(p => ids.Contains(p.Id)).Select(p => p.Name)));
            try
            {
                foreach (var s in settings)
                {
                    var path = PathOf(s);
                    t?.KeepRegistryValue(path, s.Name);
                    using (var key = RescueRegistry.Open(path, true))
                    {
                        var value = on ? s.OnValue : s.OffValue;
                        if (value == null) key.DeleteValue(s.Name, false);
                        else key.SetValue(s.Name, value, value is int ? RegistryValueKind.DWord : RegistryValueKind.String);
                    }
                }
                t?.Commit();
            }
            catch (Exception)
            {
                t?.Discard();
                throw;
            }
        }

        public void TurnAllOn()
        {
            var off = GetStates().Where(p => p.Applies && !p.On).Select(p => p.Def.Id).ToList();
            if (off.Count > 0) Set(off, true, "Anti-Tracking: all protections turned on");
        }

        public AntiTrackLock LoadLock()
        {
            try { if (File.Exists(LockFile)) return JsonConvert.DeserializeObject<AntiTrackLock>(File.ReadAllText(LockFile)) ?? new AntiTrackLock(); }
            catch (Exception e) when (e is IOException || e is JsonException || e is UnauthorizedAccessException) { }
            return new AntiTrackLock();
        }

        /// <summary>Turns the lock on (keeping on the protections that are on now) or off.</summary>
        public void Lock(bool on)
        {
            var state = LoadLock();
            state.Locked = on;
            state.Wanted = on ? GetStates().Where(p => p.Applies && p.On).Select(p => p.Def.Id).ToList() : new List<string>();
            Save(state);
        }

        /// <summary>With the lock on, turns back on each kept protection that is now off, and counts it.</summary>
        public void EnforceLock()
        {
            var state = LoadLock();
            if (!state.Locked) return;
            var back = GetStates().Where(p => p.Applies && !p.On && state.Wanted.Contains(p.Def.Id)).Select(p => p.Def.Id).ToList();
            if (back.Count == 0) return;
            Set(back, true, "Anti-Tracking: settings changed back");
            state.ChangedBackUtc.AddRange(back.Select(_ => DateTime.UtcNow));
            Save(state);
        }

        public int ChangedBackThisMonth()
        {
            var now = DateTime.UtcNow;
            return LoadLock().ChangedBackUtc.Count(d => d.Year == now.Year && d.Month == now.Month);
        }

        private void Save(AntiTrackLock state)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LockFile));
            File.WriteAllText(LockFile, JsonConvert.SerializeObject(state, Formatting.Indented));
        }

        private static List<TrackingSetting> Relevant(ProtectionDef def, List<string> installed)
        {
            return def.IsWindows ? def.Settings : def.Settings.Where(s => installed.Contains(s.Browser, StringComparer.OrdinalIgnoreCase)).ToList();
        }

        private string PathOf(TrackingSetting s)
        {
            var hive = s.Root == "HKLM" ? "HKEY_LOCAL_MACHINE" : "HKEY_CURRENT_USER";
            return (KeyPrefix != null ? KeyPrefix + "\\" + s.Root : hive) + "\\" + s.Key;
        }

        private bool IsOn(TrackingSetting s)
        {
            try
            {
                using (var key = RescueRegistry.Open(PathOf(s), false))
                    return key != null && Convert.ToString(key.GetValue(s.Name)) == Convert.ToString(s.OnValue);
            }
            catch (Exception e) when (e is System.Security.SecurityException || e is UnauthorizedAccessException || e is IOException) { return false; }
        }
    }
}
