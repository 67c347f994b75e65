/*
 * "Startup programs you don't use": enabled run-key and startup-folder entries whose program
 * exists, is not part of Windows, and has not been used for UnusedAfter (or not at all in a usage
 * log that watched long enough). Entries whose use is not known are left out.
 */
using System;
using System.Collections.Generic;
using Services.Usage;

namespace Services.ScanCategories
{
    public class UnusedStartupFinding
    {
        public StartupCandidate Item { get; set; }
        public LastUsedResult LastUsed { get; set; }
        /// <summary>Why the entry counts as unused, worded for the list.</summary>
        public string Evidence { get; set; }
    }

    public static class UnusedStartupRules
    {
        public static TimeSpan UnusedAfter { get; set; } = TimeSpan.FromDays(30);

        public static List<UnusedStartupFinding> Find(List<StartupCandidate> candidates, Func<StartupCandidate, LastUsedResult> lastUsed, Func<string, string> publisherOf)
        {
            var findings = new List<UnusedStartupFinding>();
            foreach (var c in candidates ?? new List<StartupCandidate>())
            {
                if (c == null || !c.Enabled || !c.FileExists || string.IsNullOrEmpty(c.ExePath)) continue;
                if (string.IsNullOrEmpty(c.Publisher))
                {
                    try { c.Publisher = publisherOf?.Invoke(c.ExePath); }
                    catch (Exception) { }
                }
                if (IsWindowsPart(c)) continue;
                var used = lastUsed?.Invoke(c);
                if (used == null || !used.Known) continue;
                if (used.When.HasValue && DateTime.Now - used.When.Value < UnusedAfter) continue;
                findings.Add(new UnusedStartupFinding { Item = c, LastUsed = used, Evidence = used.Label });
            }
            return findings;
        }

        static bool IsWindowsPart(StartupCandidate c)
        {
            if ((c.Publisher ?? "").IndexOf("Microsoft Windows", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            return !string.IsNullOrEmpty(windows) && c.ExePath.StartsWith(windows.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
        }
    }
}
