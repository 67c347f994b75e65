/*
 * The spyware quarantine: a file is copied into the quarantine folder and then removed from its
 * place, and can be restored to where it was. When it cannot be copied, it is removed without a
 * backup only if ConfirmRemovalWithoutBackup says yes. The items are listed in index.json beside
 * the copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Services.Antispyware
{
    public class QuarantineService
    {
        public class Item
        {
            public string Id { get; set; }
            public string OriginalPath { get; set; }
            public string ThreatName { get; set; }
            public DateTime WhenUtc { get; set; }
            public long Size { get; set; }
        }

        private static readonly object Gate = new object();
        private readonly string _folder;
        private Action<string> _onRestored;

        /// <summary>Asked with the path and threat name when a file cannot be backed up; true removes it anyway.</summary>
        public static Func<string, string, bool> ConfirmRemovalWithoutBackup { get; set; }

        public static QuarantineService Default { get; } = new QuarantineService(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel", "Quarantine"));

        public QuarantineService(string folder)
        {
            _folder = folder;
        }

        private string IndexFile => Path.Combine(_folder, "index.json");

        private string CopyOf(string id) => Path.Combine(_folder, id + ".quarantined");

        public List<Item> List()
        {
            lock (Gate)
            {
                if (!File.Exists(IndexFile)) return new List<Item>();
                return JsonConvert.DeserializeObject<List<Item>>(File.ReadAllText(IndexFile)) ?? new List<Item>();
            }
        }

        private void Save(List<Item> items)
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllText(IndexFile, JsonConvert.SerializeObject(items, Formatting.Indented));
        }

        /// <summary>
        /// Moves the file into the quarantine. True when the file is no longer in its place; false
        /// when it is in use or the user kept it.
        /// </summary>
        public bool Quarantine(string path, string threatName)
        {
            if (!File.Exists(path)) return true;
            var id = Guid.NewGuid().ToString("N");
            var copy = CopyOf(id);
            long size;
            try
            {
                Directory.CreateDirectory(_folder);
                size = new FileInfo(path).Length;
                File.Copy(path, copy);
            }
            catch (Exception)
            {
                if (ConfirmRemovalWithoutBackup?.Invoke(path, threatName) != true) return false;
                try { File.Delete(path); return true; }
                catch (Exception) { return false; }
            }
            try
            {
                File.Delete(path);
            }
            catch (Exception)
            {
                // in use: the file stays where it is and the copy is dropped
                try { File.Delete(copy); } catch (Exception) { }
                return false;
            }
            lock (Gate)
            {
                var items = List();
                items.Add(new Item { Id = id, OriginalPath = path, ThreatName = threatName, WhenUtc = DateTime.UtcNow, Size = size });
                Save(items);
            }
            return true;
        }

        /// <summary>
        /// The quarantined files as Rescue Center entries (id "quarantine-" plus the item's id). A file
        /// restored afterwards is passed to onRestored with its path.
        /// </summary>
        public IEnumerable<Services.Rescue.RescueEntry> AsRescueEntries(Action<string> onRestored)
        {
            _onRestored = onRestored;
            return List().Select(i => new Services.Rescue.RescueEntry
            {
                Id = "quarantine-" + i.Id,
                Area = "quarantine",
                WhenUtc = i.WhenUtc,
                DisplayTitle = i.ThreatName,
                DisplayHow = "Moved to quarantine: " + i.OriginalPath,
                Steps = { new Services.Rescue.RescueStep { Kind = "quarantine", Path = i.OriginalPath, SavedAs = CopyOf(i.Id) } }
            }).ToList();
        }

        /// <summary>Puts a quarantined file back where it was; false when the item is unknown or its place is taken.</summary>
        public bool Restore(string id)
        {
            Item item;
            lock (Gate)
            {
                var items = List();
                item = items.FirstOrDefault(i => i.Id == id);
                if (item == null || File.Exists(item.OriginalPath)) return false;
                Directory.CreateDirectory(Path.GetDirectoryName(item.OriginalPath));
                File.Copy(CopyOf(id), item.OriginalPath);
                File.Delete(CopyOf(id));
                items.Remove(item);
                Save(items);
            }
            _onRestored?.Invoke(item.OriginalPath);
            return true;
        }
    }
}
