/*
 * Scans the custom locations: a file location is found when it exists, a folder location gives
 * every file below it, ignored paths left out. Each location is reported as one Custom Locations
 * finding with the share of the scan it stands for, so the shares add up to 100.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Services.Definitions;
using Services.Interfaces;
using Services.Interfaces.Antispyware;
using Services.Models;
using Services.Scanning;
using Services.Utils;

namespace Services.SimpleFileScanner
{
    public class SimpleFileScannerService : ISimpleFileScannerService
    {
        private readonly ILog _logger;
        private readonly ScanExclusions _exclusions;

        public SimpleFileScannerService(ILog logger, ScanExclusions exclusions)
        {
            _logger = logger;
            _exclusions = exclusions ?? new ScanExclusions();
        }

        public event EventHandler<SimpleFileScanProgressEventArgs> SimpleFileScanProgressUpdated;

        public Task Scan(List<SimpleFileScanRule> rules, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                var list = (rules ?? new List<SimpleFileScanRule>()).Where(r => !string.IsNullOrWhiteSpace(r?.Path)).ToList();
                foreach (var rule in list)
                {
                    if (cancellationToken.IsCancellationRequested) break;
                    var errors = new List<IFix>();
                    uint scanned = 0;
                    try
                    {
                        var files = rule.IsFile
                            ? (File.Exists(rule.Path) ? new[] { rule.Path } : new string[0])
                            : FileWalk.Files(rule.Path, "*", true, TimeSpan.FromMilliseconds(Services.Definitions.Definitions.ScanCategoryTimeout));
                        var paths = new List<string>();
                        ulong size = 0;
                        foreach (var file in files)
                        {
                            if (cancellationToken.IsCancellationRequested) break;
                            scanned++;
                            if (_exclusions.IsPathIgnored(file)) continue;
                            var length = FileUtils.GetFileSize(file);
                            if (length < 0) continue;
                            size += (ulong)length;
                            paths.Add(file);
                        }
                        if (paths.Count > 0)
                        {
                            var fix = rule.IsFile
                                ? new FileFix(ErrorTypes.CustomFolders, Path.GetFileName(rule.Path), Path.GetDirectoryName(rule.Path), ErrorModel.NameOf(ErrorTypes.CustomFolders), "", 1, size, false)
                                : new FileFix(ErrorTypes.CustomFolders, "*", rule.Path, ErrorModel.NameOf(ErrorTypes.CustomFolders), "", (uint)paths.Count, size, true);
                            fix.Paths.AddRange(paths);
                            errors.Add(fix);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.Error("[Custom locations] " + rule.Path, ex);
                    }
                    SimpleFileScanProgressUpdated?.Invoke(this, new SimpleFileScanProgressEventArgs(errors, scanned, 100f / list.Count));
                }
            });
        }
    }
}
