/*
 * Watches the installed browser extensions for risky changes between two checks: new broad
 * permissions, a new owner or a new update address. Each check compares the extensions found now
 * with the ones stored by the previous check, then stores the new list. The first check only
 * stores; an extension that is new since the last check is not a change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Services.BrowserExtensions;
using Services.Definitions;
using Services.Utils;

namespace Services
{
    public class ExtensionChangeWatch
    {
        private readonly string _file;

        public ExtensionChangeWatch()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.APP_DATA_FOLDER, "extension-watch.json"))
        {
        }

        public ExtensionChangeWatch(string file)
        {
            _file = file;
        }

        /// <summary>The extensions of every installed browser, as the watch records them.</summary>
        public static List<ExtensionChange.State> ReadInstalled()
        {
            return BrowserExtensionsService.GetAll().Select(StateOf).ToList();
        }

        public static ExtensionChange.State StateOf(BrowserExtension e)
        {
            return new ExtensionChange.State
            {
                Key = e.Browser + "|" + e.Profile + "|" + e.Id,
                Name = e.Name,
                Version = e.Version,
                Permissions = e.Permissions?.ToList() ?? new List<string>(),
                Owner = e.Owner,
                UpdateUrl = e.UpdateUrl,
            };
        }

        /// <summary>The changes since the previous check; the list given becomes the one the next check compares with.</summary>
        public List<ExtensionChange> Check(List<ExtensionChange.State> now)
        {
            var changes = new List<ExtensionChange>();
            var before = Load();
            if (before != null)
            {
                var byKey = new Dictionary<string, ExtensionChange.State>(StringComparer.OrdinalIgnoreCase);
                foreach (var s in before) if (s.Key != null) byKey[s.Key] = s;
                foreach (var after in now)
                {
                    if (after.Key == null || !byKey.TryGetValue(after.Key, out var old)) continue;
                    var change = new ExtensionChange
                    {
                        Before = old,
                        After = after,
                        NewBroadPermissions = after.Permissions
                            .Where(p => BrowserExtensionsService.SpecialPermissions.Contains(p))
                            .Where(p => !old.Permissions.Contains(p, StringComparer.OrdinalIgnoreCase))
                            .Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                        // A first author line is no change of owner; another name in its place is.
                        OwnerChanged = !string.IsNullOrEmpty(old.Owner) && !string.IsNullOrEmpty(after.Owner)
                            && !string.Equals(old.Owner, after.Owner, StringComparison.OrdinalIgnoreCase),
                        UpdateUrlChanged = !string.Equals(old.UpdateUrl ?? "", after.UpdateUrl ?? "", StringComparison.OrdinalIgnoreCase),
                    };
                    if (change.Any) changes.Add(change);
                }
            }
            Save(now);
            return changes;
        }

        private List<ExtensionChange.State> Load()
        {
            try
            {
                return File.Exists(_file) ? JsonConvert.DeserializeObject<List<ExtensionChange.State>>(File.ReadAllText(_file)) : null;
            }
            catch (Exception) { return null; }
        }

        private void Save(List<ExtensionChange.State> now)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            File.WriteAllText(_file, JsonConvert.SerializeObject(now));
        }
    }
}
