/*
 * The add-ons of Firefox, read from extensions.json in each profile under the Profiles folder.
 * Add-ons that come with Firefox itself (app-builtin, app-system-*) are left out. Switching off
 * sets userDisabled and clears active, switching on the reverse; removal drops the entry and the
 * add-on's file. Firefox rewrites the file while it runs, so changes hold when it is closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Services.Definitions;
using Services.Interfaces;
using Services.Interfaces.StartupOptimizer;
using Services.Models;

namespace Services.StartupOptimizer
{
    public class StartupOptimizerFirefoxService : IStartupOptimizerFirefoxService
    {
        private readonly ILog _logger;
        private readonly string _profilesFolder;

        public StartupOptimizerFirefoxService(ILog logger)
            : this(logger, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla", "Firefox", "Profiles"))
        {
        }

        public StartupOptimizerFirefoxService(ILog logger, string profilesFolder)
        {
            _logger = logger;
            _profilesFolder = profilesFolder;
        }

        public Task<IEnumerable<StartupItem>> GetItemsAsync()
        {
            return Task.Run(() =>
            {
                var items = new List<StartupItem>();
                if (!Directory.Exists(_profilesFolder)) return (IEnumerable<StartupItem>)items;
                foreach (var file in Directory.GetDirectories(_profilesFolder).Select(p => Path.Combine(p, "extensions.json")).Where(File.Exists))
                {
                    try
                    {
                        var addons = JObject.Parse(File.ReadAllText(file))["addons"] as JArray;
                        if (addons == null) continue;
                        foreach (var addon in addons.OfType<JObject>())
                        {
                            var location = (string)addon["location"] ?? "";
                            if ((string)addon["type"] != "extension" || location == "app-builtin" || location.StartsWith("app-system", StringComparison.OrdinalIgnoreCase)) continue;
                            var locale = addon["defaultLocale"] as JObject;
                            items.Add(new StartupItem
                            {
                                Id = (string)addon["id"],
                                Name = (string)locale?["name"] ?? (string)addon["id"],
                                Details = (string)locale?["description"],
                                Publisher = (string)locale?["creator"] ?? "N/A",
                                Path = file,
                                File = (string)addon["path"],
                                IconPath = (string)addon["iconURL"],
                                IsEnabled = (bool?)addon["active"] ?? !((bool?)addon["userDisabled"] ?? false),
                                Type = StartupItemTypes.BrowserExtension,
                            });
                        }
                    }
                    catch (Exception e)
                    {
                        _logger?.Error("Reading Firefox add-ons from " + file, e);
                    }
                }
                return (IEnumerable<StartupItem>)items;
            });
        }

        public Task EnableItemAsync(StartupItem item)
        {
            return Task.Run(() => Edit(item, a => { a["userDisabled"] = false; a["active"] = true; }));
        }

        public Task DisableItemAsync(StartupItem item)
        {
            return Task.Run(() => Edit(item, a => { a["userDisabled"] = true; a["active"] = false; }));
        }

        public Task DeleteItemAsyc(StartupItem item)
        {
            return Task.Run(() =>
            {
                Edit(item, a => a.Remove());
                try
                {
                    if (File.Exists(item.File)) File.Delete(item.File);
                    else if (Directory.Exists(item.File)) Directory.Delete(item.File, true);
                }
                catch (Exception e)
                {
                    _logger?.Error("Removing add-on file " + item.File, e);
                }
            });
        }

        private void Edit(StartupItem item, Action<JObject> change)
        {
            ExtensionsFile.Edit(_logger, item, root => (root["addons"] as JArray)?.OfType<JObject>().FirstOrDefault(a => (string)a["id"] == item.Id), change);
        }
    }
}
