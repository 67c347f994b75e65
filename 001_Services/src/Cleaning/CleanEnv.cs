/*
 * What the clean engine sees of the machine: the folders its item paths name (%TEMP%,
 * %LOCALAPPDATA%, ...), whether a program is running, and the time budget and cancellation of
 * the run. Current gives the real machine; a test gives its own folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Services.Cleaning
{
    public class CleanEnv
    {
        private readonly Func<string, string> _folder;
        private readonly Func<string, bool> _isRunning;
        private readonly DateTime _deadlineUtc;

        public CleanEnv(CancellationToken token, TimeSpan budget, Func<string, string> folder, Func<string, bool> isRunning)
        {
            Token = token;
            _deadlineUtc = DateTime.UtcNow + budget;
            _folder = folder;
            _isRunning = isRunning;
        }

        public CancellationToken Token { get; }

        /// <summary>True once the run was cancelled or ran past its budget.</summary>
        public bool Stopped => Token.IsCancellationRequested || DateTime.UtcNow > _deadlineUtc;

        public static CleanEnv Current(CancellationToken token, TimeSpan budget)
        {
            return new CleanEnv(token, budget, MachineFolder, ProcessRunning);
        }

        /// <summary>Replaces each %NAME% in the path by its folder; null when a name is unknown here.</summary>
        public string Expand(string path)
        {
            var parts = path.Split('%');
            for (int i = 1; i < parts.Length; i += 2)
            {
                var value = _folder(parts[i]);
                if (string.IsNullOrEmpty(value)) return null;
                parts[i] = value;
            }
            return string.Concat(parts);
        }

        public bool IsRunning(string processName)
        {
            return _isRunning(processName);
        }

        private static string MachineFolder(string name)
        {
            switch (name.ToUpperInvariant())
            {
                case "TEMP": return Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar);
                case "LOCALAPPDATA": return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                case "APPDATA": return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                case "PROGRAMDATA": return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                case "WINDIR": return Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                default: return Environment.GetEnvironmentVariable(name);
            }
        }

        private static bool ProcessRunning(string processName)
        {
            var ps = Process.GetProcessesByName(processName);
            foreach (var p in ps) p.Dispose();
            return ps.Length > 0;
        }
    }
}
