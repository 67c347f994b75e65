/*
 * What the user told the scans to leave alone: registry keys and values on the ignore list, and
 * ignored or excluded files and folders (a folder covers everything below it).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Services.Scanning
{
    public class ScanExclusions
    {
        public List<string> IgnoredKeys { get; set; } = new List<string>();
        /// <summary>Values as "key path|value name" or "key path\value name".</summary>
        public List<string> IgnoredValues { get; set; } = new List<string>();
        public List<string> IgnoredPaths { get; set; } = new List<string>();

        /// <summary>The ignore list as the settings keep it: registry keys (both lists), registry values, and the ignored files and folders.</summary>
        public static ScanExclusions FromSettings(Services.Interfaces.IApplicationSettings settings)
        {
            var exclusions = new ScanExclusions();
            if (settings == null) return exclusions;
            exclusions.IgnoredKeys.AddRange((settings.IgnoredKeys ?? new List<string>()).Concat(settings.IgnoredRegistryKeys ?? new List<string>()));
            exclusions.IgnoredValues.AddRange(settings.IgnoredRegistryValues ?? new List<string>());
            try
            {
                exclusions.IgnoredPaths.AddRange(Services.Utils.RegistryUtils.GetIgnoredFilesSettings(false));
            }
            catch (Exception) { }
            return exclusions;
        }

        /// <summary>A key is ignored when it or a key above it is on the list; a value also when "key|value" is.</summary>
        public bool IsKeyIgnored(string key, string valueName)
        {
            var k = Trim(key);
            if (IgnoredKeys.Any(i => { var t = Trim(i); return k.Equals(t, StringComparison.OrdinalIgnoreCase) || k.StartsWith(t + "\\", StringComparison.OrdinalIgnoreCase); }))
                return true;
            return !string.IsNullOrEmpty(valueName) && IgnoredValues.Any(v => string.Equals(v, k + "|" + valueName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(v, k + "\\" + valueName, StringComparison.OrdinalIgnoreCase));
        }

        public bool IsPathIgnored(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            var p = Normal(path);
            return IgnoredPaths.Where(i => !string.IsNullOrWhiteSpace(i)).Select(Normal)
                .Any(i => p.Equals(i, StringComparison.OrdinalIgnoreCase) || p.StartsWith(i + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        }

        static string Trim(string key) => (key ?? "").Trim().Trim('\\');

        static string Normal(string path)
        {
            try { return Path.GetFullPath(path.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
            catch (Exception) { return path.Trim(); }
        }
    }
}
