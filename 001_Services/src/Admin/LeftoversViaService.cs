/*
 * Machine-wide leftovers of an uninstalled program are cleaned by the service. The service grants
 * a program once it has seen it uninstalled (the approval gate), and the updater's popup asks for
 * the clean by name; a program that was not granted is refused.
 */
using System;
using System.Collections.Generic;
using Services.Definitions;
using Services.Infrastructure;
using Services.Model.Uninstaller;
using Services.Models;
using Services.Uninstaller;
using Services.Utils;

namespace Services.Admin
{
    public static class LeftoversViaService
    {
        private static readonly Dictionary<string, InstalledAppModel> Granted =
            new Dictionary<string, InstalledAppModel>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Service side: the app was seen uninstalled, so its leftovers may be cleaned.</summary>
        public static void Grant(InstalledAppModel app)
        {
            if (app?.Name == null) return;
            lock (Granted) Granted[app.Name] = app;
        }

        /// <summary>App side: returns the service's summary, or null when it could not be asked.</summary>
        public static string Clean(string appName)
        {
            var reply = AdminServiceHost.Call(new AdminServiceHost.Request { Op = "leftovers", Arg = appName });
            if (reply == null) return null;
            if (!reply.Ok) throw new InvalidOperationException(reply.Error);
            return reply.Result;
        }

        internal static string CleanHere(string appName, Action<string> log)
        {
            InstalledAppModel app;
            lock (Granted)
            {
                if (appName == null || !Granted.TryGetValue(appName, out app))
                    throw new InvalidOperationException("Not approved: " + appName);
                Granted.Remove(appName);
            }
            var uninstaller = new UninstallerService(null);
            var logger = new LoggerNLog();
            var files = new FileErrorRepairUtils(logger, null, null);
            int fileCount = 0, keyCount = 0;
            foreach (var leftover in uninstaller.ScanUninstalledApp(app))
            {
                try
                {
                    files.genericDeleteFile(new FileErrorItem
                    {
                        ErrorId = (int)leftover.ErrorType,
                        Issue = "Application Files",
                        FileName = leftover.FileName,
                        FolderName = leftover.FolderName,
                        Description = leftover.ErrDescription,
                        Files = leftover.nFilesNumber.ToString(),
                        TotalSize = leftover.nFileSize,
                        FileCount = (int)leftover.nFilesNumber,
                        IncludeSubFolders = leftover.IncludeSubFolders,
                        ShouldFix = true
                    }, false, ShredType.Bleach);
                    fileCount++;
                }
                catch (Exception e) { log?.Invoke("[Admin] leftover " + leftover.FileName + ": " + e.Message); }
            }
            var registry = new RegistryRepairUtils(logger);
            foreach (string key in uninstaller.ScanAppRegistryLeftovers(app, null, false, true))
            {
                try { registry.DeleteRegistryKey(key); keyCount++; }
                catch (Exception e) { log?.Invoke("[Admin] leftover key " + key + ": " + e.Message); }
            }
            return fileCount + " files, " + keyCount + " registry keys";
        }
    }
}
