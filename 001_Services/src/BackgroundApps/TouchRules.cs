/*
 * Whether a program is on a keep-running list: an entry is a full exe path (compared as paths) or
 * a bare file name (compared with the exe's file name).
 */
using System;
using System.Collections.Generic;
using System.IO;
using Services.Usage;

namespace Services.BackgroundApps
{
    public static class TouchRules
    {
        public static bool OnKeepList(List<string> keep, string exePath)
        {
            var path = LastUsedRules.NormalizePath(exePath);
            if (keep == null || path == null) return false;
            var file = Path.GetFileName(path.Replace('\\', Path.DirectorySeparatorChar));
            foreach (var entry in keep)
            {
                var e = LastUsedRules.NormalizePath(entry);
                if (e == null) continue;
                if (e == path) return true;
                if (e.IndexOf('\\') < 0 && e.IndexOf('/') < 0 && string.Equals(e, file, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
