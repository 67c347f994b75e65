/*
 * The registry backups are the .reg files the repair writes before it removes registry entries
 * (Scanning.RegistryExport.BackupFolder). Restoring reads the file as regedit does: "[key]" opens
 * (creates) a key, "[-key]" deletes one, and each "name"=data line sets a value ("name"=- deletes
 * it); string, dword, hex, hex(2), hex(7) and hex(b) data are understood, and a line ending in "\"
 * goes on on the next line. Lines that cannot be written are reported as errors; the rest is still
 * written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using Services.Interfaces;
using Services.Models.RegistryBackup;
using Services.Scanning;
using Services.Utils;

namespace Services.RegistryBackup
{
    public class RegistryBackupService : IRegistryBackupService
    {
        private readonly ILog _logger;
        private readonly string _folder;

        public RegistryBackupService(ILog logger) : this(logger, RegistryExport.BackupFolder)
        {
        }

        public RegistryBackupService(ILog logger, string folder)
        {
            _logger = logger;
            _folder = folder;
        }

        public Task<List<RegistryBackupInfo>> GetBackupsAsync()
        {
            return Task.Run(() =>
            {
                if (!Directory.Exists(_folder)) return new List<RegistryBackupInfo>();
                return new DirectoryInfo(_folder).GetFiles("*.reg")
                    .Select(f => new RegistryBackupInfo { FilePath = f.FullName, Name = Path.GetFileNameWithoutExtension(f.Name), Size = f.Length, CreatedTime = f.CreationTime })
                    .ToList();
            });
        }

        /// <summary>
        /// The backups as Rescue Center entries (id "regbackup-" plus the file name), newest first,
        /// at most newest of them when given; undoing one writes the backup back.
        /// </summary>
        public static IEnumerable<Services.Rescue.RescueEntry> AsRescueEntries(ILog logger, string folder, int? newest)
        {
            var backups = new RegistryBackupService(logger, folder ?? RegistryExport.BackupFolder).GetBackupsAsync().Result
                .OrderByDescending(b => b.CreatedTime).Take(newest ?? int.MaxValue);
            return backups.Select(b => new Services.Rescue.RescueEntry
            {
                Id = "regbackup-" + Path.GetFileName(b.FilePath),
                Area = "registry",
                WhenUtc = b.CreatedTime.ToUniversalTime(),
                DisplayTitle = Localization.Loc.F("Options.Rescue.RegistryBackup", b.Name),
                DisplayHow = b.FilePath,
                Steps = { new Services.Rescue.RescueStep { Kind = "regfile", Path = b.FilePath } }
            }).ToList();
        }

        public Task<RegistryBackupResult> DeleteBackupsAsync(List<RegistryBackupInfo> backups)
        {
            return Task.Run(() =>
            {
                var result = new RegistryBackupResult();
                foreach (var backup in backups)
                {
                    try
                    {
                        File.Delete(backup.FilePath);
                    }
                    catch (Exception e)
                    {
                        _logger?.Error("Deleting registry backup " + backup.FilePath, e);
                        result.Errors.Add(backup.FilePath);
                    }
                }
                return result;
            });
        }

        public Task<RegistryBackupResult> RestoreBackupAsync(RegistryBackupInfo backup)
        {
            return Task.Run(() =>
            {
                var result = new RegistryBackupResult();
                string[] lines;
                try
                {
                    lines = Joined(File.ReadAllLines(backup.FilePath));
                }
                catch (Exception e)
                {
                    _logger?.Error("Reading registry backup " + backup.FilePath, e);
                    result.Errors.Add(backup.FilePath);
                    return result;
                }
                RegistryKey key = null;
                try
                {
                    foreach (var line in lines.Select(l => l.Trim()))
                    {
                        if (line.Length == 0 || line.StartsWith(";") || (key == null && !line.StartsWith("["))) continue;
                        try
                        {
                            if (line.StartsWith("[-") && line.EndsWith("]"))
                            {
                                key?.Dispose();
                                key = null;
                                new RegistryRepairUtils(_logger).DeleteRegistryKey(line.Substring(2, line.Length - 3));
                            }
                            else if (line.StartsWith("[") && line.EndsWith("]"))
                            {
                                key?.Dispose();
                                key = null;
                                key = CreateKey(line.Substring(1, line.Length - 2));
                            }
                            else if (key != null)
                                SetValue(key, line);
                        }
                        catch (Exception e)
                        {
                            _logger?.Error("Restoring registry line " + line, e);
                            result.Errors.Add(line);
                        }
                    }
                }
                finally
                {
                    key?.Dispose();
                }
                return result;
            });
        }

        // Lines ending in a backslash go on on the next line.
        private static string[] Joined(string[] lines)
        {
            var joined = new List<string>();
            var current = new StringBuilder();
            foreach (var line in lines)
            {
                var l = current.Length > 0 ? line.TrimStart() : line;
                if (l.EndsWith("\\") && !l.TrimEnd().EndsWith("\"")) { current.Append(l, 0, l.Length - 1); continue; }
                current.Append(l);
                joined.Add(current.ToString());
                current.Clear();
            }
            if (current.Length > 0) joined.Add(current.ToString());
            return joined.ToArray();
        }

        private static RegistryKey CreateKey(string fullPath)
        {
            var path = fullPath.Trim('\\');
            int cut = path.IndexOf('\\');
            var hive = RegistryRepairUtils.HiveOf(cut < 0 ? path : path.Substring(0, cut));
            if (hive == null) throw new ArgumentException("Unknown registry hive in " + fullPath);
            var baseKey = RegistryKey.OpenBaseKey(hive.Value, RegistryView.Default);
            if (cut < 0) return baseKey;
            using (baseKey)
                return baseKey.CreateSubKey(path.Substring(cut + 1));
        }

        private static void SetValue(RegistryKey key, string line)
        {
            string name;
            int pos;
            if (line.StartsWith("@")) { name = ""; pos = 1; }
            else
            {
                var sb = new StringBuilder();
                pos = 1;
                for (; pos < line.Length && line[pos] != '"'; pos++)
                {
                    if (line[pos] == '\\' && pos + 1 < line.Length) pos++;
                    sb.Append(line[pos]);
                }
                name = sb.ToString();
                pos++;
            }
            var data = line.Substring(line.IndexOf('=', pos) + 1).Trim();
            if (data == "-") { key.DeleteValue(name, false); return; }
            if (data.StartsWith("\""))
            {
                var s = data.Substring(1, data.Length - 2);
                key.SetValue(name, s.Replace("\\\"", "\"").Replace("\\\\", "\\"), RegistryValueKind.String);
                return;
            }
            if (data.StartsWith("dword:", StringComparison.OrdinalIgnoreCase))
            {
                key.SetValue(name, unchecked((int)uint.Parse(data.Substring(6), NumberStyles.HexNumber)), RegistryValueKind.DWord);
                return;
            }
            int colon = data.IndexOf(':');
            var kind = data.Substring(0, colon).ToLowerInvariant();
            var bytes = data.Substring(colon + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(b => byte.Parse(b.Trim(), NumberStyles.HexNumber)).ToArray();
            switch (kind)
            {
                case "hex(2)":
                    key.SetValue(name, Encoding.Unicode.GetString(bytes).TrimEnd('\0'), RegistryValueKind.ExpandString);
                    break;
                case "hex(7)":
                    key.SetValue(name, Encoding.Unicode.GetString(bytes).TrimEnd('\0').Split('\0'), RegistryValueKind.MultiString);
                    break;
                case "hex(b)":
                    key.SetValue(name, BitConverter.ToInt64(bytes, 0), RegistryValueKind.QWord);
                    break;
                default:
                    key.SetValue(name, bytes, RegistryValueKind.Binary);
                    break;
            }
        }
    }
}
