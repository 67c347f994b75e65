/*
 * An open Rescue Center record: files are copied into the record's folder before they are
 * removed, notes tell what cannot be undone; Commit writes the record, Discard drops it and its
 * copies.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace Services.Rescue
{
    public class RescueTransaction
    {
        public const string EntryFileName = "entry.json";

        private readonly string _folder;

        public RescueTransaction(string rescueRoot, string area, object title)
        {
            Entry = new RescueEntry { Id = Guid.NewGuid().ToString("N"), Area = area, WhenUtc = DateTime.UtcNow, DisplayTitle = title?.ToString() };
            _folder = Path.Combine(rescueRoot, Entry.Id);
            Directory.CreateDirectory(_folder);
        }

        public RescueEntry Entry { get; }

        public void How(object how)
        {
            Entry.DisplayHow = how?.ToString();
        }

        /// <summary>Copies a file aside so Undo can put it back; the copy keeps its place in the step list.</summary>
        public void KeepFile(string path)
        {
            var saved = Path.Combine(_folder, Entry.Steps.Count + "_" + Path.GetFileName(path));
            File.Copy(path, saved, true);
            Entry.Steps.Add(new RescueStep { Kind = "file", Path = path, SavedAs = saved });
        }

        /// <summary>Records a registry value as it is now (or that it is missing), so Undo can put it back.</summary>
        public void KeepRegistryValue(string keyPath, string name)
        {
            using (var key = RescueRegistry.Open(keyPath, false))
            {
                var value = key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                Entry.Steps.Add(new RescueStep
                {
                    Kind = "registry", Path = keyPath, Name = name,
                    ValueKind = value == null ? null : key.GetValueKind(name).ToString(),
                    Text = value == null ? null : JsonConvert.SerializeObject(value)
                });
            }
        }

        public void Note(string path, string text)
        {
            Entry.Steps.Add(new RescueStep { Kind = "note", Path = path, Text = text });
        }

        public void Commit()
        {
            File.WriteAllText(Path.Combine(_folder, EntryFileName), JsonConvert.SerializeObject(Entry, Formatting.Indented));
        }

        public void Discard()
        {
            try { Directory.Delete(_folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
