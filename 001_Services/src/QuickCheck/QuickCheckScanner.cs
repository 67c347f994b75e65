/*
 * The Free copy's spyware quick check: looks at the program and script files in the usual hiding
 * places (ScanLocations.Quick; each place and its direct sub-folders) and asks threatOf, the
 * definitions lookup, whether a file is known spyware. Each known file becomes a finding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Services.Localization;

namespace Services.QuickCheck
{
    public static class QuickCheckScanner
    {
        static readonly HashSet<string> Extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".dll", ".scr", ".com", ".pif", ".js", ".jse", ".vbs", ".vbe", ".wsf", ".ps1", ".bat", ".cmd", ".hta"
        };

        /// <summary>The findings in places (by default the quick places); threatOf gives a file's threat name, or null for a clean file.</summary>
        public static List<QuickFinding> Scan(Func<string, string> threatOf, CancellationToken token, IEnumerable<string> places = null)
        {
            var found = new List<QuickFinding>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var place in (places ?? ScanLocations.Quick).Select(Environment.ExpandEnvironmentVariables).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!Directory.Exists(place)) continue;
                var folders = new List<string> { place };
                try { folders.AddRange(Directory.GetDirectories(place)); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
                foreach (var folder in folders)
                {
                    token.ThrowIfCancellationRequested();
                    string[] files;
                    try { files = Directory.GetFiles(folder); }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { continue; }
                    foreach (var file in files.Where(f => Extensions.Contains(Path.GetExtension(f)) && seen.Add(f)))
                    {
                        var threat = threatOf(file);
                        if (threat == null) continue;
                        long size = 0;
                        try { size = new FileInfo(file).Length; } catch (IOException) { }
                        found.Add(new QuickFinding { Name = Path.GetFileName(file), Path = file, Threat = threat, Place = place, Detail = Loc.Bytes(size) });
                    }
                }
            }
            return found;
        }
    }
}
