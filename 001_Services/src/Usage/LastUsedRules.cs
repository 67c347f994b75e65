/*
 * Reduces a path string to one comparable key, or null when nothing is left after trimming.
 * Also takes the executable out of a command line, and words how long ago a time was.
 */
using System;
using System.IO;
using Services.Localization;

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

        /// <summary>True when a normalized path lies inside a normalized folder, whichever separator they use.</summary>
        public static bool IsUnder(string path, string folder)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(folder) || path.Length <= folder.Length + 1) return false;
            return path.StartsWith(folder, StringComparison.OrdinalIgnoreCase) && (path[folder.Length] == '\\' || path[folder.Length] == '/');
        }

        /// <summary>
        /// The executable a command line or path starts, with environment variables expanded:
        /// a quoted path, else everything up to ".exe"; null when it names no executable.
        /// </summary>
        public static string ExeFrom(string commandLine)
        {
            if (string.IsNullOrWhiteSpace(commandLine)) return null;
            var s = Environment.ExpandEnvironmentVariables(commandLine.Trim());
            if (s.StartsWith("\""))
            {
                int end = s.IndexOf('"', 1);
                s = end < 0 ? s.Substring(1) : s.Substring(1, end - 1);
            }
            int exe = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exe < 0) return null;
            s = s.Substring(0, exe + 4).Trim();
            return s.Length > 4 ? s : null;
        }

        /// <summary>
        /// "Today", "Yesterday", then days, weeks (from 14 days), months (from 60 days) and years
        /// (from 365 days) ago, counted in calendar days; no time gives "Never".
        /// </summary>
        public static string Ago(DateTime? when, DateTime now)
        {
            if (!when.HasValue) return Loc.T("Usage.Never");
            int days = Math.Max(0, (int)(now.Date - when.Value.Date).TotalDays);
            if (days == 0) return Loc.T("Usage.Ago.Today");
            if (days == 1) return Loc.T("Usage.Ago.Yesterday");
            if (days < 14) return Loc.P("Usage.Ago.Days", days);
            if (days < 60) return Loc.P("Usage.Ago.Weeks", days / 7);
            if (days < 365) return Loc.P("Usage.Ago.Months", days / 30);
            return Loc.P("Usage.Ago.Years", days / 365);
        }
    }
}
