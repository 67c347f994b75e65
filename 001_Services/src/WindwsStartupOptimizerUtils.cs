/*
 * Reads the programs that start with Windows: the Run keys of the user and the machine (32- and
 * 64-bit views) and the user's and everyone's Startup folders, with the on/off state Windows keeps
 * for each under StartupApproved. Inside a Quick() scope the file hashes are not computed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Win32;
using Services.Definitions;
using Services.Interfaces;
using Services.Models;

namespace Services
{
    public class WindwsStartupOptimizerUtils
    {
        internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        internal const string RunKey32 = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
        internal const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

        [ThreadStatic] private static int _quick;

        private readonly ILog _logger;
        private readonly RegistryKey _user, _machine;
        private readonly string _userFolder, _commonFolder;

        public WindwsStartupOptimizerUtils(ILog logger)
            : this(logger, Registry.CurrentUser, Registry.LocalMachine,
                Environment.GetFolderPath(Environment.SpecialFolder.Startup), Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup))
        {
        }

        /// <summary>Reads the given hives and Startup folders instead of the system's own.</summary>
        public WindwsStartupOptimizerUtils(ILog logger, RegistryKey user, RegistryKey machine, string userFolder, string commonFolder)
        {
            _logger = logger;
            _user = user;
            _machine = machine;
            _userFolder = userFolder;
            _commonFolder = commonFolder;
        }

        /// <summary>A scope in which lists are read without hashing each file.</summary>
        public static IDisposable Quick()
        {
            _quick++;
            return new QuickScope();
        }

        public List<StartupItem> getStartupItemList()
        {
            var items = new List<StartupItem>();
            ReadRun(items, _user, "HKCU", RunKey, "Run");
            ReadRun(items, _machine, "HKLM", RunKey, "Run");
            ReadRun(items, _machine, "HKLM", RunKey32, "Run32");
            ReadFolder(items, _userFolder, _user);
            ReadFolder(items, _commonFolder, _machine);
            return items;
        }

        private void ReadRun(List<StartupItem> items, RegistryKey hive, string hiveName, string path, string approvedName)
        {
            try
            {
                using (var key = hive.OpenSubKey(path, false))
                {
                    if (key == null) return;
                    foreach (var name in key.GetValueNames().Where(n => !string.IsNullOrEmpty(n)))
                    {
                        var command = key.GetValue(name)?.ToString();
                        if (string.IsNullOrWhiteSpace(command)) continue;
                        items.Add(Describe(new StartupItem
                        {
                            Name = name,
                            Path = hiveName + "\\" + path,
                            File = command,
                            Type = StartupItemTypes.Registry,
                            IsEnabled = Approved(hive, approvedName, name),
                        }, ExePart(command)));
                    }
                }
            }
            catch (Exception e)
            {
                _logger?.Error("Reading startup key " + hiveName + "\\" + path, e);
            }
        }

        private void ReadFolder(List<StartupItem> items, string folder, RegistryKey hive)
        {
            try
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
                foreach (var file in Directory.GetFiles(folder).Where(f => !string.Equals(System.IO.Path.GetFileName(f), "desktop.ini", StringComparison.OrdinalIgnoreCase)))
                {
                    var name = System.IO.Path.GetFileName(file);
                    items.Add(Describe(new StartupItem
                    {
                        Name = System.IO.Path.GetFileNameWithoutExtension(file),
                        Path = folder,
                        File = file,
                        Type = StartupItemTypes.StartupPath,
                        IsEnabled = Approved(hive, "StartupFolder", name),
                    }, file));
                }
            }
            catch (Exception e)
            {
                _logger?.Error("Reading startup folder " + folder, e);
            }
        }

        // The publisher and description come from the program's version record, "N/A" when there is none.
        private StartupItem Describe(StartupItem item, string exe)
        {
            item.Publisher = "N/A";
            try
            {
                if (string.IsNullOrEmpty(exe) || !System.IO.File.Exists(exe)) return item;
                var info = FileVersionInfo.GetVersionInfo(exe);
                if (!string.IsNullOrWhiteSpace(info.CompanyName)) item.Publisher = info.CompanyName.Trim();
                item.Details = info.FileDescription;
                if (_quick == 0)
                    using (var md5 = MD5.Create())
                    using (var s = System.IO.File.OpenRead(exe))
                        item.MD5Hash = BitConverter.ToString(md5.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
            }
            catch (Exception) { }
            return item;
        }

        /// <summary>The program part of a command line: the quoted path, or the text up to ".exe".</summary>
        internal static string ExePart(string command)
        {
            var c = Environment.ExpandEnvironmentVariables(command.Trim());
            if (c.StartsWith("\""))
            {
                int end = c.IndexOf('"', 1);
                return end > 1 ? c.Substring(1, end - 1) : c.Trim('"');
            }
            int exe = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            return exe > 0 ? c.Substring(0, exe + 4) : c.Split(' ')[0];
        }

        // StartupApproved keeps 12 bytes per entry; an even first byte means on. No record means on.
        private static bool Approved(RegistryKey hive, string list, string name)
        {
            try
            {
                using (var key = hive.OpenSubKey(ApprovedKey + list, false))
                {
                    var data = key?.GetValue(name) as byte[];
                    return data == null || data.Length == 0 || (data[0] & 1) == 0;
                }
            }
            catch (Exception) { return true; }
        }

        private sealed class QuickScope : IDisposable
        {
            private bool _done;

            public void Dispose()
            {
                if (_done) return;
                _done = true;
                _quick--;
            }
        }
    }
}
