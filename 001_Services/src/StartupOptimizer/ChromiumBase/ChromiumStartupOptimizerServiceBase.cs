/*
 * The extensions of a Chromium browser (Chrome, Opera, Edge, Brave), read from each profile under
 * its user-data folder: the "extensions.settings" section of the profile's Preferences and Secure
 * Preferences files. Extensions built into the browser (component locations 5 and 10) and entries
 * without a manifest are left out; a name kept in the extension's _locales is looked up there.
 * Switching off writes state 0 with disable reason 1 (by the user), switching on state 1 with no
 * reason; removal drops the entry and the extension's folder. The browser rewrites these files
 * while it runs, so changes hold when it is closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Services.Definitions;
using Services.Interfaces;
using Services.Models;

namespace Services.StartupOptimizer.ChromiumBase
{
    public class ChromiumStartupOptimizerServiceBase : IStartupOptimizerService
    {
        private static readonly string[] PreferenceFiles = { "Preferences", "Secure Preferences" };
        private readonly ILog _logger;
        private readonly string _userDataFolder;

        public ChromiumStartupOptimizerServiceBase(ILog logger, string userDataFolder)
        {
            _logger = logger;
            _userDataFolder = userDataFolder;
        }

        public bool IsBrowserInstalled()
        {
            return Directory.Exists(_userDataFolder);
        }

        public Task<IEnumerable<StartupItem>> GetItemsAsync()
        {
            return Task.Run(() =>
            {
                var items = new List<StartupItem>();
                foreach (var prefs in PreferencesFiles())
                {
                    try
                    {
                        var settings = JObject.Parse(File.ReadAllText(prefs)).SelectToken("extensions.settings") as JObject;
                        if (settings == null) continue;
                        foreach (var entry in settings.Properties())
                        {
                            var item = ItemOf(prefs, entry.Name, entry.Value as JObject);
                            if (item != null) items.Add(item);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger?.Error("Reading browser extensions from " + prefs, e);
                    }
                }
                return (IEnumerable<StartupItem>)items;
            });
        }

        public Task EnableItemAsync(StartupItem item)
        {
            return Task.Run(() => Edit(item, e =>
            {
                e["state"] = 1;
                e.Remove("disable_reasons");
            }));
        }

        public Task DisableItemAsync(StartupItem item)
        {
            return Task.Run(() => Edit(item, e =>
            {
                e["state"] = 0;
                e["disable_reasons"] = 1;
            }));
        }

        public Task DeleteItemAsyc(StartupItem item)
        {
            return Task.Run(() =>
            {
                Edit(item, e => e.Parent.Remove());
                try
                {
                    if (!string.IsNullOrEmpty(item.File) && Directory.Exists(item.File)) Directory.Delete(item.File, true);
                }
                catch (Exception e)
                {
                    _logger?.Error("Removing extension folder " + item.File, e);
                }
            });
        }

        // The profile folders are those holding a Preferences file: Default, "Profile N", or the
        // user-data folder itself for browsers with one profile.
        private IEnumerable<string> PreferencesFiles()
        {
            if (!Directory.Exists(_userDataFolder)) return new string[0];
            var folders = new[] { _userDataFolder }.Concat(Directory.GetDirectories(_userDataFolder));
            return folders.SelectMany(f => PreferenceFiles.Select(p => Path.Combine(f, p))).Where(File.Exists).ToList();
        }

        private StartupItem ItemOf(string prefs, string id, JObject entry)
        {
            var manifest = entry?["manifest"] as JObject;
            int location = (int?)entry?["location"] ?? 0;
            if (manifest == null || location == 5 || location == 10) return null;
            var relative = (string)entry["path"] ?? "";
            var folder = Path.IsPathRooted(relative) ? relative : Path.Combine(Path.GetDirectoryName(prefs), "Extensions", relative);
            var icon = (manifest["icons"] as JObject)?.Properties().OrderByDescending(p => { int size; int.TryParse(p.Name, out size); return size; }).Select(p => (string)p.Value).FirstOrDefault();
            int? disableReasons = (int?)entry["disable_reasons"];
            return new StartupItem
            {
                Id = id,
                Name = Localized(folder, manifest, (string)manifest["name"]),
                Details = Localized(folder, manifest, (string)manifest["description"]),
                Publisher = (string)manifest["author"] ?? "N/A",
                Path = prefs,
                File = folder,
                IconPath = icon == null ? null : Path.Combine(folder, icon.TrimStart('/')),
                IsEnabled = entry["state"] != null ? (int)entry["state"] == 1 : (disableReasons ?? 0) == 0,
                Type = StartupItemTypes.BrowserExtension,
            };
        }

        // "__MSG_appName__" is looked up in _locales/<default_locale>/messages.json.
        private static string Localized(string folder, JObject manifest, string text)
        {
            if (text == null || !text.StartsWith("__MSG_") || !text.EndsWith("__")) return text;
            try
            {
                var messages = JObject.Parse(File.ReadAllText(Path.Combine(folder, "_locales", (string)manifest["default_locale"] ?? "en", "messages.json")));
                var key = text.Substring(6, text.Length - 8);
                var found = messages.Properties().FirstOrDefault(p => string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase));
                return (string)found?.Value["message"] ?? text;
            }
            catch (Exception) { return text; }
        }

        private void Edit(StartupItem item, Action<JObject> change)
        {
            ExtensionsFile.Edit(_logger, item, root => root.SelectToken("extensions.settings")?[item.Id] as JObject, change);
        }
    }
}
