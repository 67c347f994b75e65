/*
 * Reduces a path string to one comparable key, or null when nothing is left after trimming.
 */
using System;
using System.IO;

namespace Services.Usage
{
    public static class LastUsedRules
    {
        public static string NormalizePath(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return null;
            var s = p.Trim().Trim('"');
            // Input made only of quotes, such as "\"\"", ends up here as empty.
            if (s.Length == 0) return null;
            try
            {
                // If GetFullPath throws, s stays as trimmed.
                if (Path.IsPathRooted(s) && s.IndexOf('\\') >= 0) s = Path.GetFullPath(s);
            }
            catch (Exception) { /* ignore */ }
            // A root such as "C:\" becomes "c:".
            return s.TrimEnd('\\').ToLowerInvariant();
        }
    }
}
