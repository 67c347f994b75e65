/* Server switches that turn features off without a new release. The API server's flag list
   (Constants.FENNOLIN_API + FENNOLIN_API_FLAGS, a JSON object of feature name to true/false) is
   kept in flags.json in the per-user data folder, which every program reads; a feature the list
   does not name is on. */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Services.Definitions;

namespace Services
{
    public static class FeatureFlags
    {
        private static readonly object Sync = new object();
        private static Dictionary<string, bool> _flags = new Dictionary<string, bool>();
        private static string _loadedStamp = "";

        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            { "scan", "Scan" }, { "startup", "Startup Optimizer" }, { "bgapps", "Background Apps" },
            { "modes", "Modes" }, { "blocker", "App Blocker" }, { "ransomware", "Ransomware Shield" },
            { "networkmonitor", "Network Monitor" }, { "secretsguard", "Secrets Guard" },
            { "accountprotection", "Account Protection" }, { "antitrack", "Anti-Tracking" },
            { "cameramic", "Camera & Microphone" }, { "diskhealth", "Disk Health" },
            { "driveshredder", "Drive Shredder" }, { "fileshredder", "File Shredder" },
            { "dupfinder", "Duplicate Finder" }, { "extensions", "Browser Extensions" },
            { "filerecovery", "File Recovery" }, { "gamereport", "Game Report" },
            { "missingdlls", "Missing DLLs" }, { "mypc", "My PC" }, { "notifspam", "Notification Cleaner" },
            { "processmon", "Process Monitor" }, { "repair", "Windows Repair" }, { "sysreport", "System Report" },
            { "uninstaller", "Uninstaller" }, { "bloatware", "Bloatware Remover" }, { "drivers", "Driver Updater" }
        };

        /// <summary>Raised when a refresh brought a flag list that differs from the one in use.</summary>
        public static event Action Changed;

        public static string CacheFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.APP_DATA_FOLDER, "flags.json"); }
        }

        public static bool IsOn(string feature)
        {
            bool on;
            return feature == null || !Current().TryGetValue(feature, out on) || on;
        }

        public static string NameOf(string feature)
        {
            string name;
            return feature != null && Names.TryGetValue(feature, out name) ? name : feature;
        }

        /// <summary>Fetches the flag list; when the server cannot be reached the stored list stays.</summary>
        public static void Refresh()
        {
            string json;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(Constants.FENNOLIN_API + Constants.FENNOLIN_API_FLAGS);
                request.Timeout = 15000;
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    json = reader.ReadToEnd();
            }
            catch (WebException) { return; }
            catch (IOException) { return; }

            Dictionary<string, bool> fetched;
            try { fetched = JsonConvert.DeserializeObject<Dictionary<string, bool>>(json); }
            catch (JsonException) { return; }
            if (fetched == null)
                return;

            var before = Current();
            bool differs = fetched.Count != before.Count || fetched.Any(f => !before.TryGetValue(f.Key, out var v) || v != f.Value);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CacheFile));
                File.WriteAllText(CacheFile, JsonConvert.SerializeObject(fetched));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            lock (Sync)
                _flags = fetched;
            if (differs)
                Changed?.Invoke();
        }

        // The stored list, read again whenever flags.json changed (time or size); an unreadable file means all on.
        private static Dictionary<string, bool> Current()
        {
            lock (Sync)
            {
                try
                {
                    var file = new FileInfo(CacheFile);
                    var stamp = file.Exists ? file.LastWriteTimeUtc.Ticks + ":" + file.Length : "";
                    if (stamp != _loadedStamp)
                    {
                        _loadedStamp = stamp;
                        _flags = stamp == ""
                            ? new Dictionary<string, bool>()
                            : JsonConvert.DeserializeObject<Dictionary<string, bool>>(File.ReadAllText(CacheFile)) ?? new Dictionary<string, bool>();
                    }
                }
                catch (Exception)
                {
                    _flags = new Dictionary<string, bool>();
                }
                return _flags;
            }
        }
    }
}
