/*
 * The footprint pass: for each rule, looks for its folders and files below the roots, its registry
 * keys, and startup entries that name it; software counts as found when enough traces stand together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Services.Localization;
using Services.Persistence;
using Services.Rescue;

namespace Services.Footprints
{
    public class FootprintEngine
    {
        public List<FootprintDetection> Scan(FootprintInputs inputs)
        {
            List<PersistenceItem> startup;
            try { startup = inputs.Persistence?.Invoke() ?? new List<PersistenceItem>(); }
            catch (Exception) { startup = new List<PersistenceItem>(); }
            var found = new List<FootprintDetection>();
            foreach (var rule in inputs.Rules)
            {
                var hits = new List<FootprintHit>();
                foreach (var root in inputs.Roots)
                {
                    foreach (var f in rule.Folders)
                    {
                        var path = Path.Combine(root, f);
                        if (Directory.Exists(path)) hits.Add(new FootprintHit { Kind = "folder", Path = path });
                    }
                    foreach (var f in rule.Files)
                    {
                        var path = Path.Combine(root, f);
                        if (File.Exists(path)) hits.Add(new FootprintHit { Kind = "file", Path = path });
                    }
                }
                foreach (var key in rule.RegistryKeys)
                {
                    try { using (var k = RescueRegistry.Open(key, false)) if (k != null) hits.Add(new FootprintHit { Kind = "registry", Path = key }); }
                    catch (Exception e) when (e is System.Security.SecurityException || e is UnauthorizedAccessException || e is IOException) { }
                }
                foreach (var item in startup)
                    if (rule.Startup.Any(w => Names(item.Name, w) || Names(item.Command, w)))
                        hits.Add(new FootprintHit { Kind = "startup", Path = item.Location ?? item.Command, Item = item });
                if (hits.Count >= rule.MinHits)
                    found.Add(new FootprintDetection { ThreatName = rule.ThreatName, Hits = hits,
                        Summary = Loc.P("Scan.Footprints.Summary", hits.Count, hits[0].Path) });
            }
            return found;
        }

        private static bool Names(string text, string word)
        {
            return text != null && text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
