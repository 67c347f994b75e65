/*
 * The system report as it is sent for analysis: who sends it and why, the computer (Windows
 * version, 64-bit or not), and each entry with its kind, name, data, state and program file -
 * with the file's MD5 hash when asked for (reading every file takes a while, so the preview
 * leaves them out).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace Services.AdvancedTools
{
    public static class SpywareReport
    {
        public class Report
        {
            public string Name { get; set; }
            public string Email { get; set; }
            public string Description { get; set; }
            public DateTime CreatedUtc { get; set; }
            public string Windows { get; set; }
            public bool Is64Bit { get; set; }
            public string AppVersion { get; set; }
            public List<Entry> Items { get; set; } = new List<Entry>();
        }

        public class Entry
        {
            public string Kind { get; set; }
            public string Name { get; set; }
            public string Data { get; set; }
            public string Status { get; set; }
            public string File { get; set; }
            public string Md5 { get; set; }
        }

        public static Report Build(List<SystemItem> items, string name, string email, string description, bool withHashes)
        {
            string version = null;
            try { version = Definitions.Constants.AppVersion; } catch (Exception) { }
            return new Report
            {
                Name = name, Email = email, Description = description, CreatedUtc = DateTime.UtcNow,
                Windows = Environment.OSVersion.VersionString, Is64Bit = Environment.Is64BitOperatingSystem, AppVersion = version,
                Items = (items ?? new List<SystemItem>()).Select(i => new Entry
                {
                    Kind = i.Type.ToString(), Name = i.DisplayName ?? i.Value, Data = i.Value, Status = i.Status, File = i.ExePath,
                    Md5 = withHashes ? Md5Of(i.ExePath) : null,
                }).ToList(),
            };
        }

        public static string ToJson(Report report)
        {
            return JsonConvert.SerializeObject(report, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        }

        private static string Md5Of(string file)
        {
            try
            {
                if (string.IsNullOrEmpty(file) || !File.Exists(file)) return null;
                using (var md5 = MD5.Create())
                using (var s = File.OpenRead(file))
                    return BitConverter.ToString(md5.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
            }
            catch (Exception) { return null; }
        }
    }
}
