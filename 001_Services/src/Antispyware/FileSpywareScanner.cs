/*
 * The spyware file scan: walks the target files and folders, looks each file up in the spyware
 * definitions and reports the matches. Unless the scan is deep or covers one chosen folder, only
 * program and script files are looked up. The factory gives each scan its own scanner over the
 * definitions it was built with.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Services.Interfaces;
using Services.Interfaces.Antispyware;
using Services.Models.Antispyware;
using Services.Reporsitories;
using Services.Scanning;
using Services.Utils;

namespace Services.Antispyware
{
    public class FileSpywareScannerFactory : IFileSpywareScannerFactory
    {
        private readonly ILog _logger;
        private readonly Func<string, FileSpywareDefinition> _lookup;

        public FileSpywareScannerFactory(ILog logger) : this(logger, new FileSpywareDefinitionRepository().LookupFile)
        {
        }

        public FileSpywareScannerFactory(ILog logger, Func<string, FileSpywareDefinition> lookup)
        {
            _logger = logger;
            _lookup = lookup;
        }

        public IFileSpywareScanner Create(FileSpywareScanSettings settings)
        {
            return new FileSpywareScanner(settings, _lookup, _logger);
        }
    }

    public class FileSpywareScanner : IFileSpywareScanner
    {
        static readonly HashSet<string> RiskyExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".dll", ".scr", ".com", ".pif", ".bat", ".cmd", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".ps1", ".sys", ".ocx", ".cpl", ".jar", ".msi", ".hta", ".lnk"
        };

        private readonly Publisher<FileSpyware> _found = new Publisher<FileSpyware>();
        private readonly Publisher<FileSpywareScanProgressStatus> _status = new Publisher<FileSpywareScanProgressStatus>();
        private readonly FileSpywareScanSettings _settings;
        private readonly Func<string, FileSpywareDefinition> _lookup;
        private readonly ILog _logger;

        public FileSpywareScanner(FileSpywareScanSettings settings, Func<string, FileSpywareDefinition> lookup, ILog logger)
        {
            _settings = settings ?? new FileSpywareScanSettings();
            _lookup = lookup;
            _logger = logger;
        }

        public IDisposable Subscribe(IObserver<FileSpyware> observer) => _found.Subscribe(observer);

        public IDisposable Subscribe(IObserver<FileSpywareScanProgressStatus> observer) => _status.Subscribe(observer);

        public List<FileSpyware> Scan(CancellationToken cancellationToken, bool singleFolder)
        {
            var found = new List<FileSpyware>();
            var targets = (_settings.TargetPaths ?? new List<string>()).Where(t => !string.IsNullOrWhiteSpace(t)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            bool allTypes = _settings.Deep || singleFolder;
            for (int i = 0; i < targets.Count && !cancellationToken.IsCancellationRequested; i++)
            {
                var files = File.Exists(targets[i]) ? new[] { targets[i] } : FileWalk.Files(targets[i], "*", true, TimeSpan.MaxValue);
                foreach (var file in files)
                {
                    if (cancellationToken.IsCancellationRequested) break;
                    if (!allTypes && !RiskyExtensions.Contains(Path.GetExtension(file))) continue;
                    var progress = 100f * i / targets.Count;
                    FileSpywareDefinition definition;
                    try
                    {
                        definition = _lookup?.Invoke(file);
                    }
                    catch (Exception ex)
                    {
                        _logger?.Error("[Spyware scan] " + file, ex);
                        _status.Publish(new FileSpywareScanProgressStatus { FilePath = file, IsError = true, ScanProgress = progress });
                        continue;
                    }
                    _status.Publish(new FileSpywareScanProgressStatus { FilePath = file, ScanProgress = progress });
                    if (definition == null) continue;
                    var spyware = new FileSpyware
                    {
                        Path = file,
                        Size = FileUtils.GetFileSize(file),
                        Name = definition.Name,
                        Md5 = definition.Md5,
                        Sha256 = definition.Sha256,
                        SuspiciousNew = definition.IsSuspiciousNew,
                        ProtectedReason = ProtectedFiles.Reason(file),
                    };
                    found.Add(spyware);
                    _found.Publish(spyware);
                }
            }
            _status.Publish(new FileSpywareScanProgressStatus { ScanProgress = 100f });
            return found;
        }
    }
}
