/*
 * Removes the traces of a footprint detection, each kept in the Rescue Center first: folders and
 * files are copied aside, registry keys have their values recorded, run-key and Startup-folder
 * entries are taken out. Scheduled tasks and services are left to the startup list, with a note.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Services.Localization;
using Services.Rescue;

namespace Services.Footprints
{
    public class FootprintRemover
    {
        public class Result
        {
            /// <summary>At least one trace was removed.</summary>
            public bool Done { get; set; }
            public int Removed { get; set; }
            public int Skipped { get; set; }
            /// <summary>Why each kept trace was kept.</summary>
            public List<string> Notes { get; set; } = new List<string>();
        }

        public Result Remove(FootprintDetection detection, RescueCenter rescue)
        {
            var result = new Result();
            var t = rescue.Begin("footprints", detection.ThreatName);
            foreach (var hit in detection.Hits)
            {
                try
                {
                    switch (hit.Kind)
                    {
                        case "folder":
                            if (Directory.Exists(hit.Path))
                            {
                                foreach (var file in Directory.GetFiles(hit.Path, "*", SearchOption.AllDirectories)) t.KeepFile(file);
                                Directory.Delete(hit.Path, true);
                            }
                            break;
                        case "file":
                            if (File.Exists(hit.Path)) { t.KeepFile(hit.Path); File.Delete(hit.Path); }
                            break;
                        case "registry":
                            RemoveKey(hit.Path, t);
                            break;
                        case "startup":
                            if (!RemoveStartup(hit, t)) { Kept(result, Loc.F("Scan.Footprints.LeftToStartup", hit.Item?.Name ?? hit.Path)); continue; }
                            break;
                    }
                    result.Removed++;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is System.Security.SecurityException || e is ArgumentException)
                {
                    Kept(result, hit.Path + ": " + e.Message);
                }
            }
            result.Done = result.Removed > 0;
            if (t.Entry.Steps.Count > 0) t.Commit(); else t.Discard();
            return result;
        }

        private static void Kept(Result result, string note)
        {
            result.Skipped++;
            result.Notes.Add(note);
        }

        /// <summary>Records every value of the key and its subkeys, then deletes the key.</summary>
        private static void RemoveKey(string path, RescueTransaction t)
        {
            if (!Keep(path, t)) return;
            int cut = path.LastIndexOf('\\');
            using (var parent = RescueRegistry.Open(path.Substring(0, cut), true))
                parent.DeleteSubKeyTree(path.Substring(cut + 1), false);
        }

        private static bool Keep(string path, RescueTransaction t)
        {
            string[] values, subs;
            using (var key = RescueRegistry.Open(path, false))
            {
                if (key == null) return false;
                values = key.GetValueNames();
                subs = key.GetSubKeyNames();
            }
            foreach (var name in values) t.KeepRegistryValue(path, name);
            foreach (var sub in subs) Keep(path + "\\" + sub, t);
            return true;
        }

        /// <summary>Takes out a run-key value or a Startup-folder file; false for the kinds removed elsewhere.</summary>
        private static bool RemoveStartup(FootprintHit hit, RescueTransaction t)
        {
            var item = hit.Item;
            if (item == null) return false;
            if (item.Category == "run key")
            {
                t.KeepRegistryValue(item.Location, item.Name);
                using (var key = RescueRegistry.Open(item.Location, true)) key.DeleteValue(item.Name, false);
                return true;
            }
            if (item.Category == "startup folder" && File.Exists(item.Location))
            {
                t.KeepFile(item.Location);
                File.Delete(item.Location);
                return true;
            }
            return false;
        }
    }
}
