/*
 * Which running programs count as running extra copies: a program with copies beyond the ones in
 * use (BackgroundApp.Leftovers), that may be touched, is not a browser (whose copies are its tabs)
 * and is not published by Microsoft, whose programs run several copies by design.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Services.BackgroundApps;
using Services.Localization;

namespace Services
{
    public static class ExtraCopiesRules
    {
        /// <summary>The programs with extra copies, most memory first; publisherOf names a program's signer.</summary>
        public static List<BackgroundApp> Find(List<BackgroundApp> apps, Func<string, string> publisherOf)
        {
            var found = new List<BackgroundApp>();
            foreach (var a in apps ?? new List<BackgroundApp>())
            {
                if (a == null || a.Leftovers <= 0 || a.NeverTouch != null || a.IsBrowser || string.IsNullOrEmpty(a.ExePath)) continue;
                string publisher = null;
                try { publisher = publisherOf?.Invoke(a.ExePath); } catch (Exception) { }
                if (publisher != null && publisher.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase)) continue;
                found.Add(a);
            }
            return found.OrderByDescending(a => a.MemoryMB).ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>How many copies closing would end.</summary>
        public static long Extra(BackgroundApp a)
        {
            return Math.Max(0, a.Leftovers);
        }

        /// <summary>"3 copies running · 2 extra copies"</summary>
        public static string Detail(BackgroundApp a)
        {
            return Loc.P("Scan.Programs.Copies.Status", a.Instances) + " · " + Loc.P("Tools.BgApps.ExtraCopies", Extra(a));
        }
    }
}
