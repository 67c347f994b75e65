/*
 * Files that a clean could not remove because they are in use: each gets one more delete attempt,
 * and what is still there is scheduled for removal when Windows restarts (MoveFileEx with
 * MOVEFILE_DELAY_UNTIL_REBOOT, which writes PendingFileRenameOperations).
 */
using Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Services.Utils
{
    public static class RebootRemovalUtils
    {
        private const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x4;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, int dwFlags);

        /// <summary>
        /// Returns the paths that are still locked after one more delete attempt; each of them has
        /// been handed to Windows for removal at the next restart (a failure to schedule is logged).
        /// </summary>
        public static List<string> ScheduleForRemovalAtRestart(List<string> paths, ILog logger)
        {
            var stillLocked = new List<string>();
            foreach (var path in paths ?? new List<string>())
            {
                if (string.IsNullOrEmpty(path)) continue;
                try
                {
                    if (File.Exists(path)) File.Delete(path);
                    else if (Directory.Exists(path)) Directory.Delete(path, true);
                }
                catch (Exception) { /* still in use */ }

                if (!File.Exists(path) && !Directory.Exists(path)) continue;
                stillLocked.Add(path);
                try
                {
                    if (!MoveFileEx(path, null, MOVEFILE_DELAY_UNTIL_REBOOT))
                        logger?.Warn("[Reboot removal] could not schedule " + path + " (" + Marshal.GetLastWin32Error() + ")");
                }
                catch (Exception ex)
                {
                    logger?.Warn("[Reboot removal] could not schedule " + path + ": " + ex.Message);
                }
            }
            return stillLocked;
        }

        /// <summary>Restarts Windows at once, so the scheduled removals run.</summary>
        public static void RestartComputer()
        {
            var psi = new ProcessStartInfo("shutdown.exe", "/r /t 0")
            {
                CreateNoWindow = true,
                UseShellExecute = false
            };
            Process.Start(psi);
        }
    }
}
