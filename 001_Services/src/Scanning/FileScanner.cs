/*
 * The junk-file scan: for each active file rule whose option is on, lists the files matching its
 * patterns in its folder (a '*' folder segment stands for every folder there), keeps those old
 * enough and not on the ignore list, and reports them as one FileFix per rule and folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Services.Definitions;
using Services.Interfaces;
using Services.Models;
using Services.Utils;

namespace Services.Scanning
{
    public class FileScanner : ScanEngine, IFileScanner
    {
        private readonly Publisher<FileScanProgressStatus> _status = new Publisher<FileScanProgressStatus>();
        private uint _scanned;
        private uint _errors;
        private uint _cookies;
        private double _sizeMb;

        public FileScanner(ILog logger, ScanExclusions exclusions) : base(logger, exclusions)
        {
        }

        public uint TotalFilesScanned => _scanned;

        public IDisposable Subscribe(IObserver<FileScanProgressStatus> observer) => _status.Subscribe(observer);

        public Task<List<FileFix>> Scan(IScannerSettings settings, List<FileScanRule> rules, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                var all = new List<FileFix>();
                var active = (rules ?? new List<FileScanRule>()).Where(r => r.IsActive && IsOptionOn(settings, r.Setting)).ToList();
                var budget = TimeSpan.FromMilliseconds(Services.Definitions.Definitions.ScanCategoryTimeout);
                for (int i = 0; i < active.Count && !cancellationToken.IsCancellationRequested; i++)
                {
                    var rule = active[i];
                    var found = new List<FileFix>();
                    try
                    {
                        foreach (var folder in FoldersOf(rule.Folder))
                        {
                            var fix = ScanFolder(rule, folder, budget, cancellationToken);
                            if (fix != null) found.Add(fix);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger?.Error("[File scan] " + rule.Folder, ex);
                    }
                    all.AddRange(found);
                    var live = settings?.progressStatus?.liveStatistics;
                    if (live != null) System.Threading.Interlocked.Add(ref live.live_TrackingCookies, (int)found.Where(IsCookie).Sum(f => f.nFilesNumber));
                    StatisticsEngine.CountFound(found);
                    if (found.Count > 0)
                    {
                        Found.Publish(found.Cast<IFix>().ToList());
                        Live.Publish(new LiveStatisticsScanProgressStatus { LiveTrackingCookiesErrors = _cookies });
                    }
                    Progress.Publish(new ProgressBarScanProgress { ScanProgress = 100f * (i + 1) / active.Count });
                }
                return all;
            });
        }

        private FileFix ScanFolder(FileScanRule rule, string folder, TimeSpan budget, CancellationToken token)
        {
            var name = rule.Name ?? ErrorModel.NameOf(rule.Category);
            var cutoff = DateTime.UtcNow.AddHours(-rule.MinAgeHours);
            var paths = new List<string>();
            ulong size = 0;
            foreach (var pattern in rule.Patterns())
            {
                foreach (var file in FileWalk.Files(folder, pattern, rule.IncludeSubFolders, budget))
                {
                    if (token.IsCancellationRequested) break;
                    _scanned++;
                    _status.Publish(new FileScanProgressStatus { CurrentFile = file, CurrentlyScannedCategory = name, ScannedFilesCount = _scanned, ErrorsCount = _errors, TotalFileSize = _sizeMb });
                    if (paths.Contains(file, StringComparer.OrdinalIgnoreCase) || Exclusions.IsPathIgnored(file)) continue;
                    try
                    {
                        var info = new FileInfo(file);
                        if (rule.MinAgeHours > 0 && info.LastWriteTimeUtc > cutoff) continue;
                        size += (ulong)info.Length;
                        paths.Add(file);
                    }
                    catch (Exception)
                    {
                        // gone or unreadable since it was listed
                    }
                }
            }
            if (paths.Count == 0) return null;
            _errors += (uint)paths.Count;
            if (IsCookie(name)) _cookies += (uint)paths.Count;
            _sizeMb += size / (1024.0 * 1024.0);
            var fix = new FileFix(rule.Category, string.Join(";", rule.Patterns()), folder, name, "", (uint)paths.Count, size, rule.IncludeSubFolders);
            fix.Paths.AddRange(paths);
            return fix;
        }

        static bool IsCookie(FileFix fix) => IsCookie(fix.Category);

        static bool IsCookie(string category) => (category ?? "").IndexOf("cookie", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>The folders a rule's folder names, with environment variables expanded and '*' segments matched.</summary>
        public static List<string> FoldersOf(string folder)
        {
            var expanded = Environment.ExpandEnvironmentVariables(folder ?? "");
            if (expanded.Length == 0) return new List<string>();
            var parts = expanded.Split(new[] { '\\', '/' });
            var current = new List<string> { parts[0].Length == 0 ? Path.DirectorySeparatorChar.ToString() : parts[0] + (parts[0].EndsWith(":") ? "\\" : "") };
            foreach (var part in parts.Skip(1).Where(p => p.Length > 0))
            {
                var next = new List<string>();
                foreach (var dir in current)
                {
                    if (part.Contains("*") || part.Contains("?"))
                    {
                        try { next.AddRange(Directory.GetDirectories(dir, part)); } catch (Exception) { }
                    }
                    else next.Add(Path.Combine(dir, part));
                }
                current = next;
            }
            return current.Where(Directory.Exists).ToList();
        }

        public override void Dispose()
        {
            _status.Complete();
            base.Dispose();
        }
    }
}
