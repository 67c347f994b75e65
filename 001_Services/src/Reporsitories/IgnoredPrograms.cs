/* The programs on the Ignore List: never to be updated, or with one version to skip. Kept in
   ignored-programs.json in the per-user data folder. */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Services.Definitions;

namespace Services.Reporsitories
{
    public static class IgnoredPrograms
    {
        private static readonly object Sync = new object();

        public class Entry
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public bool NeverUpdate { get; set; }
            public string SkipVersion { get; set; }

            [JsonIgnore]
            public string Description
            {
                get { return NeverUpdate ? "Never update" : "Skip version " + SkipVersion + " only"; }
            }
        }

        public static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.APP_DATA_FOLDER, "ignored-programs.json"); }
        }

        public static List<Entry> Load()
        {
            lock (Sync)
            {
                if (!File.Exists(FilePath))
                    return new List<Entry>();
                return JsonConvert.DeserializeObject<List<Entry>>(File.ReadAllText(FilePath)) ?? new List<Entry>();
            }
        }

        /// <summary>Adds the program, replacing an entry with the same id or name.</summary>
        public static void Add(string id, string name, bool neverUpdate, string skipVersion)
        {
            lock (Sync)
            {
                var entries = Load().Where(e => !Same(e, id, name)).ToList();
                entries.Add(new Entry { Id = id, Name = name, NeverUpdate = neverUpdate, SkipVersion = skipVersion });
                Save(entries);
            }
        }

        public static void Remove(string id, string name)
        {
            lock (Sync)
                Save(Load().Where(e => !Same(e, id, name)).ToList());
        }

        public static HashSet<string> Names()
        {
            return new HashSet<string>(Load().Where(e => !String.IsNullOrWhiteSpace(e.Name)).Select(e => e.Name.Trim()), StringComparer.OrdinalIgnoreCase);
        }

        public static bool MatchesName(HashSet<string> names, string name)
        {
            return names != null && !String.IsNullOrWhiteSpace(name) && names.Contains(name.Trim());
        }

        private static bool Same(Entry e, string id, string name)
        {
            return (!String.IsNullOrEmpty(id) && String.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase))
                   || String.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase);
        }

        private static void Save(List<Entry> entries)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(entries, Formatting.Indented));
        }
    }
}
