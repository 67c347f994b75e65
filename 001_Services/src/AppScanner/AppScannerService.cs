/*
 * The application scan: the applications and their junk-file and registry rules come from the
 * app-scan data file (the one the definitions update writes to the data folder, else the one
 * installed beside the program). Each installed application is scanned in turn; its findings are
 * raised as they come, then together once it is done, and all of them at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Services.Interfaces;
using Services.Models.AppCleaner;
using Services.Scanning;
using Services.Utils;

namespace Services.AppScanner
{
    public class AppScannerService : IAppScannerService
    {
        public const string DataFileName = "AppScanRules.json";

        private readonly ILog _logger;
        private readonly ScanExclusions _exclusions;
        private readonly string[] _dataFiles;

        public AppScannerService(ILog logger, ScanExclusions exclusions)
            : this(logger, exclusions, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel", DataFileName), FileUtils.GetPathOfFileInSameDirectory(DataFileName))
        {
        }

        public AppScannerService(ILog logger, ScanExclusions exclusions, params string[] dataFiles)
        {
            _logger = logger;
            _exclusions = exclusions;
            _dataFiles = dataFiles;
        }

        public event EventHandler<AppScanProgressEventArgs> AppScanProgressUpdated;

        /// <summary>The applications of the first data file that can be read; none when there is no such file.</summary>
        public List<AppInfo> GetApplicationsToScan()
        {
            foreach (var file in _dataFiles.Where(File.Exists))
            {
                try
                {
                    return JsonConvert.DeserializeObject<List<AppInfo>>(File.ReadAllText(file)) ?? new List<AppInfo>();
                }
                catch (Exception ex)
                {
                    _logger?.Error("[App scan] cannot read " + file, ex);
                }
            }
            return new List<AppInfo>();
        }

        public Task ScanApplications(List<AppInfo> apps, CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                var all = new List<IFix>();
                var list = (apps ?? new List<AppInfo>()).Where(a => a != null).ToList();
                for (int i = 0; i < list.Count && !cancellationToken.IsCancellationRequested; i++)
                {
                    var app = list[i];
                    if (!string.IsNullOrEmpty(app.DetectPath) && !PathProbe.Exists(Environment.ExpandEnvironmentVariables(app.DetectPath)))
                        continue;
                    var found = new List<IFix>();
                    try
                    {
                        Raise(AppScanProgressEventTpye.ScanState, app.AppName, "Files", 0, null);
                        using (var files = new FileScanner(_logger, _exclusions))
                        {
                            var fixes = (await files.Scan(null, app.FileRules, cancellationToken)).Cast<IFix>().ToList();
                            Raise(AppScanProgressEventTpye.FileError, app.AppName, "Files", 0, fixes);
                            found.AddRange(fixes);
                        }
                        Raise(AppScanProgressEventTpye.ScanState, app.AppName, "Registry", 0, null);
                        using (var registry = new RegistryScanner(_logger, _exclusions))
                        {
                            var fixes = (await registry.Scan(null, app.RegistryRules, cancellationToken)).Cast<IFix>().ToList();
                            Raise(AppScanProgressEventTpye.RegistryError, app.AppName, "Registry", 0, fixes);
                            found.AddRange(fixes);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.Error("[App scan] " + app.AppName, ex);
                    }
                    all.AddRange(found);
                    Raise(AppScanProgressEventTpye.ApplicationScanned, app.AppName, null, 0, found);
                    Raise(AppScanProgressEventTpye.ScanAreaProgress, app.AppName, null, 100f * (i + 1) / list.Count, null);
                }
                Raise(AppScanProgressEventTpye.Finish, null, null, 100f, all);
            });
        }

        private void Raise(AppScanProgressEventTpye type, string application, string area, float progress, List<IFix> errors)
        {
            AppScanProgressUpdated?.Invoke(this, new AppScanProgressEventArgs(type, application, area, progress, errors));
        }
    }
}
