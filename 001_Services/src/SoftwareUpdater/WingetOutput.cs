/*
 * Reads what winget prints. The upgrade list is a table: a header naming the columns (Name, Id,
 * Version, Available, Source; "winget list" has no Available column), a line of dashes, then one program per line with each column
 * starting where its header starts; lines after the table ("3 upgrades available", notes about
 * unknown versions) are not programs. "winget show" prints "Field: value" lines. SafeHttps lets
 * only a well-formed https address through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Services.Models;

namespace Services.SoftwareUpdater
{
    public static class WingetOutput
    {
        public static List<SoftwareUpdate> Upgrades(string output)
        {
            var updates = new List<SoftwareUpdate>();
            var lines = (output ?? "").Replace("\r", "").Split('\n').Select(l => l.Substring(l.LastIndexOf('\b') + 1)).ToList();
            int header = lines.FindIndex(l => l.Contains(" Id ") && l.Contains(" Version ") && l.Contains(" Available"));
            if (header < 0) return updates;
            var h = lines[header];
            int id = h.IndexOf(" Id ") + 1, version = h.IndexOf(" Version ") + 1, available = h.IndexOf(" Available") + 1, source = h.IndexOf(" Source");
            foreach (var line in lines.Skip(header + 1))
            {
                if (line.Trim().Trim('-').Length == 0) continue;
                if (line.Length <= available || line.Substring(0, id).Trim().Length == 0) break;
                updates.Add(new SoftwareUpdate
                {
                    Name = line.Substring(0, id).Trim(),
                    Id = Cut(line, id, version),
                    Version = Cut(line, version, available),
                    AvailableVersion = Cut(line, available, source > 0 ? source + 1 : line.Length),
                });
            }
            return updates;
        }

        /// <summary>The installed version "winget list" shows for the one program asked for, or null.</summary>
        public static string Listed(string output)
        {
            var lines = (output ?? "").Replace("\r", "").Split('\n').Select(l => l.Substring(l.LastIndexOf('\b') + 1)).ToList();
            int header = lines.FindIndex(l => l.Contains(" Id ") && l.Contains(" Version"));
            if (header < 0) return null;
            var h = lines[header];
            int version = h.IndexOf(" Version") + 1, next = h.IndexOf(' ', h.IndexOf("Version") + 7);
            while (next > 0 && next < h.Length && h[next] == ' ') next++;
            var row = lines.Skip(header + 1).FirstOrDefault(l => l.Trim().Trim('-').Length > 0);
            if (row == null || row.Length <= version) return null;
            var value = Cut(row, version, next > version && next < h.Length ? next : row.Length);
            return value.Length == 0 ? null : value;
        }

        /// <summary>The value of a "Field: value" line, or null.</summary>
        public static string Field(string output, string field)
        {
            var line = (output ?? "").Replace("\r", "").Split('\n').Select(l => l.Trim())
                .FirstOrDefault(l => l.StartsWith(field + ":", StringComparison.OrdinalIgnoreCase));
            return line?.Substring(field.Length + 1).Trim();
        }

        public static string SafeHttps(object url)
        {
            Uri uri;
            var text = url as string;
            return text != null && Uri.TryCreate(text.Trim(), UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps && !string.IsNullOrEmpty(uri.Host)
                ? uri.AbsoluteUri : null;
        }

        private static string Cut(string line, int from, int to)
        {
            if (from >= line.Length) return "";
            return line.Substring(from, Math.Min(to, line.Length) - from).Trim();
        }
    }
}
