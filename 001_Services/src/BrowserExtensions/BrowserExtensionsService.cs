/*
 * Lists the extensions of every installed browser from each profile's own files (Chromium
 * Preferences and Extensions folder, Gecko extensions.json), and reads the browsers' extension
 * policies from the registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Services.Browsers;
using Services.TrustRating;

namespace Services.BrowserExtensions
{
    public static class BrowserExtensionsService
    {
        /// <summary>Permissions that let an extension read or steer what the user does on the web.</summary>
        public static readonly HashSet<string> SpecialPermissions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "<all_urls>", "*://*/*", "http://*/*", "https://*/*", "webRequest", "webRequestBlocking", "proxy", "debugger",
            "nativeMessaging", "management", "privacy", "cookies", "history", "declarativeNetRequest", "clipboardRead"
        };

        public static List<BrowserExtension> GetAll()
        {
            var all = new List<BrowserExtension>();
            foreach (var def in BrowserCatalog.All)
            {
                List<string> profiles;
                try { profiles = BrowserInstalls.Profiles(def, def.DataPath); }
                catch (Exception) { continue; }
                foreach (var p in profiles)
                {
                    try { all.AddRange(ReadProfile(def, p)); }
                    catch (Exception) { }
                }
            }
            return all;
        }

        /// <summary>The extensions of one profile folder of the given browser.</summary>
        public static List<BrowserExtension> ReadProfile(BrowserDef def, string profilePath)
        {
            return def.Engine == BrowserEngine.Gecko ? ReadGecko(def, profilePath) : ReadChromium(def, profilePath);
        }

        /// <summary>The extension ids the browser's policy lets the user keep (ExtensionInstallAllowlist).</summary>
        public static HashSet<string> AllowedIds(string browser)
        {
            return PolicyList(browser, "ExtensionInstallAllowlist", "ExtensionInstallWhitelist");
        }

        /// <summary>The extension ids the browser's policy blocks (ExtensionInstallBlocklist); they stay off.</summary>
        public static HashSet<string> UpdateBlockedIds(string browser)
        {
            return PolicyList(browser, "ExtensionInstallBlocklist", "ExtensionInstallBlacklist");
        }

        private static HashSet<string> PolicyList(string browser, params string[] names)
        {
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var def = BrowserCatalog.ByName(browser);
            if (def?.PolicyKey == null) return ids;
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
                foreach (var name in names)
                {
                    try
                    {
                        using (var key = hive.OpenSubKey(@"SOFTWARE\Policies\" + def.PolicyKey + @"\" + name))
                        {
                            if (key == null) continue;
                            foreach (var v in key.GetValueNames())
                                if (key.GetValue(v) is string id && id.Length > 0) ids.Add(id);
                        }
                    }
                    catch (Exception) { }
                }
            return ids;
        }

        /// <summary>The file of a Chromium profile that holds the settings of an extension (Secure Preferences first).</summary>
        public static string ChromiumSettingsFile(string profilePath, string id)
        {
            foreach (var name in new[] { "Secure Preferences", "Preferences" })
            {
                var f = Path.Combine(profilePath, name);
                if (File.Exists(f) && JObject.Parse(File.ReadAllText(f)).SelectToken("extensions.settings") is JObject s && s[id] != null)
                    return f;
            }
            return Path.Combine(profilePath, "Preferences");
        }

        private static JObject ChromiumSettings(string profilePath)
        {
            var merged = new JObject();
            foreach (var name in new[] { "Preferences", "Secure Preferences" })
            {
                var f = Path.Combine(profilePath, name);
                if (!File.Exists(f)) continue;
                if (JObject.Parse(File.ReadAllText(f)).SelectToken("extensions.settings") is JObject s)
                    foreach (var p in s.Properties()) merged[p.Name] = p.Value;
            }
            return merged;
        }

        private static List<BrowserExtension> ReadChromium(BrowserDef def, string profilePath)
        {
            var list = new List<BrowserExtension>();
            var settings = ChromiumSettings(profilePath);
            var extRoot = Path.Combine(profilePath, "Extensions");
            if (!Directory.Exists(extRoot)) return list;
            foreach (var dir in Directory.GetDirectories(extRoot))
            {
                var id = Path.GetFileName(dir);
                var versionDir = Directory.GetDirectories(dir).OrderByDescending(d => d, StringComparer.Ordinal)
                    .FirstOrDefault(d => File.Exists(Path.Combine(d, "manifest.json")));
                if (versionDir == null) continue;
                var manifest = JObject.Parse(File.ReadAllText(Path.Combine(versionDir, "manifest.json")));
                var s = settings[id] as JObject;
                int location = (int?)s?["location"] ?? 1;
                // Component extensions are part of the browser itself.
                if (location == 5 || location == 10) continue;
                int state = (int?)s?["state"] ?? 1;
                int reasons = (int?)s?["disable_reasons"] ?? 0;
                var perms = (manifest["permissions"] as JArray)?.Where(t => t.Type == JTokenType.String).Select(t => (string)t).ToList() ?? new List<string>();
                if (manifest["host_permissions"] is JArray hp) perms.AddRange(hp.Where(t => t.Type == JTokenType.String).Select(t => (string)t));
                bool store = (bool?)s?["from_webstore"] ?? false;
                list.Add(new BrowserExtension
                {
                    Id = id,
                    Name = ChromiumName(manifest, versionDir) ?? id,
                    Browser = def.Name,
                    Profile = Path.GetFileName(profilePath),
                    ProfilePath = profilePath,
                    Path = dir,
                    Version = (string)manifest["version"],
                    Enabled = state != 0 && reasons == 0,
                    ForcedByPolicy = location == 7 || location == 9,
                    Installed = FromFileTimeMicro((string)s?["install_time"] ?? (string)s?["first_install_time"]),
                    Permissions = perms,
                    HasSpecialPermissions = perms.Any(SpecialPermissions.Contains),
                    Owner = manifest["author"] is JObject author ? (string)author["email"] : (string)manifest["author"],
                    UpdateUrl = (string)manifest["update_url"],
                    Trust = store ? new TrustResult { Level = TrustLevel.Known, Publisher = "Store" }
                        : new TrustResult { Level = TrustLevel.Unknown, Reason = location == 4 ? "unpacked" : "sideloaded" },
                });
            }
            return list;
        }

        /// <summary>The display name, taken from the default locale's messages when the manifest names a __MSG_ key.</summary>
        private static string ChromiumName(JObject manifest, string versionDir)
        {
            var name = (string)manifest["name"];
            if (name == null || !name.StartsWith("__MSG_") || !name.EndsWith("__")) return name;
            var key = name.Substring(6, name.Length - 8);
            var file = Path.Combine(versionDir, "_locales", (string)manifest["default_locale"] ?? "en", "messages.json");
            if (!File.Exists(file)) return name;
            var messages = JObject.Parse(File.ReadAllText(file));
            var entry = messages.Properties().FirstOrDefault(p => string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase));
            return (string)entry?.Value["message"] ?? name;
        }

        /// <summary>Chromium times: microseconds since 1601 as text.</summary>
        private static DateTime? FromFileTimeMicro(string text)
        {
            if (!long.TryParse(text, out long micro) || micro <= 0) return null;
            try { return DateTime.FromFileTimeUtc(micro * 10).ToLocalTime(); }
            catch (ArgumentOutOfRangeException) { return null; }
        }

        private static List<BrowserExtension> ReadGecko(BrowserDef def, string profilePath)
        {
            var list = new List<BrowserExtension>();
            var file = Path.Combine(profilePath, "extensions.json");
            if (!File.Exists(file)) return list;
            var addons = JObject.Parse(File.ReadAllText(file))["addons"] as JArray;
            if (addons == null) return list;
            foreach (JObject a in addons.OfType<JObject>())
            {
                if ((string)a["type"] != "extension") continue;
                var location = (string)a["location"];
                if (location == "app-builtin" || location == "app-system-defaults" || location == "app-system-addons") continue;
                var perms = (a.SelectToken("userPermissions.permissions") as JArray)?.Select(t => (string)t).ToList() ?? new List<string>();
                if (a.SelectToken("userPermissions.origins") is JArray origins) perms.AddRange(origins.Select(t => (string)t));
                long ms = (long?)a["installDate"] ?? 0;
                bool signed = (int?)a["signedState"] > 0;
                list.Add(new BrowserExtension
                {
                    Id = (string)a["id"],
                    Name = (string)a.SelectToken("defaultLocale.name") ?? (string)a["id"],
                    Browser = def.Name,
                    Profile = Path.GetFileName(profilePath),
                    ProfilePath = profilePath,
                    Path = (string)a["path"],
                    Version = (string)a["version"],
                    Enabled = (bool?)a["active"] ?? !((bool?)a["userDisabled"] ?? false),
                    ForcedByPolicy = (string)a.SelectToken("installTelemetryInfo.source") == "enterprise-policy",
                    Installed = ms > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime : (DateTime?)null,
                    Permissions = perms,
                    HasSpecialPermissions = perms.Any(SpecialPermissions.Contains),
                    Owner = (string)a.SelectToken("defaultLocale.creator"),
                    UpdateUrl = (string)a["updateURL"],
                    Trust = signed ? new TrustResult { Level = TrustLevel.Known, Publisher = "Store" }
                        : new TrustResult { Level = TrustLevel.Unknown, Reason = "unsigned" },
                });
            }
            return list;
        }
    }
}
