/*
 * Finds the running processes of a program about to be updated - those started from its install
 * folder, or, when the folder is not known, those named like the program - and closes them: first
 * by asking their windows to close (waiting up to ten seconds), then, when the user agrees, by
 * ending them (waiting up to five). Each close returns the ids still running afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Services.Models;

namespace Services.SoftwareUpdater
{
    public static class RunningPrograms
    {
        public static List<ProgramProcess> Find(SoftwareUpdate program, List<ProgramProcess> processes, string installLocation)
        {
            if (program == null || processes == null) return new List<ProgramProcess>();
            if (!string.IsNullOrWhiteSpace(installLocation))
            {
                var folder = installLocation.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                return processes.Where(p => p.Path != null && p.Path.StartsWith(folder, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            var name = (program.Name ?? "").Replace(" ", "");
            return name.Length == 0 ? new List<ProgramProcess>()
                : processes.Where(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>The install folder of the installed program with this name (or whose name starts with it), or null.</summary>
        public static string InstallLocationOf(string name)
        {
            return InstallLocationOf(name, new WindowsInstalledPrograms().List());
        }

        public static string InstallLocationOf(string name, List<InstalledProgram> installed)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            var match = installed.FirstOrDefault(p => string.Equals(p.DisplayName, name, StringComparison.OrdinalIgnoreCase))
                        ?? installed.FirstOrDefault(p => p.DisplayName.StartsWith(name, StringComparison.OrdinalIgnoreCase));
            return string.IsNullOrWhiteSpace(match?.InstallLocation) ? null : match.InstallLocation;
        }

        public static List<int> CloseGracefully(IProgramProcesses os, List<int> pids)
        {
            foreach (var pid in pids) os.CloseMainWindow(pid);
            return StillRunning(os, pids, TimeSpan.FromSeconds(10));
        }

        public static List<int> ForceClose(IProgramProcesses os, List<int> pids)
        {
            foreach (var pid in pids) os.Kill(pid);
            return StillRunning(os, pids, TimeSpan.FromSeconds(5));
        }

        private static List<int> StillRunning(IProgramProcesses os, List<int> pids, TimeSpan wait)
        {
            var until = DateTime.UtcNow + wait;
            var alive = pids.Where(os.IsRunning).ToList();
            while (alive.Count > 0 && DateTime.UtcNow < until)
            {
                Thread.Sleep(250);
                alive = alive.Where(os.IsRunning).ToList();
            }
            return alive;
        }
    }
}
