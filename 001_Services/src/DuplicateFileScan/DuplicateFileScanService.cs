/*
 * Finds copies of the same file under the given folders. The walk lists every file (folders that
 * cannot be read and linked folders are skipped) within the size limits, groups them by what the
 * options say must match (size, and name unless IgnoreName), then hashes the files of each group
 * (SHA-256) when MatchHash is set; every set of two or more alike files becomes one group, with its
 * own GroupId, and is reported at once. The walk is the first half of the progress, hashing the
 * second. Clean moves the files to the Recycle Bin through the shell.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Services.Interfaces;
using Services.Interfaces.DuplicateFinder;
using Services.Utilss;

namespace Services.DuplicateFileScan
{
    public class DuplicateFileScanService : IDuplicateFileScanService
    {
        private const long MB = 1024 * 1024;
        private readonly ILog _logger;
        private int _groupId;

        public DuplicateFileScanService(ILog logger)
        {
            _logger = logger;
        }

        public event EventHandler<DuplicateFileScanProgessEventArgs> DuplicateFileScanProgressUpdated;

        public Task Scan(List<string> roots, DuplicateScanOptions options, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var files = new List<FileInfo>();
                for (int r = 0; r < roots.Count; r++)
                {
                    Walk(roots[r], options, files, token, r * 50.0 / roots.Count);
                }
                var groups = files.GroupBy(f => (options.MatchSize ? f.Length.ToString() : "") + "|" + (options.IgnoreName ? "" : f.Name.ToLowerInvariant()))
                    .Where(g => g.Count() > 1).ToList();
                int total = groups.Sum(g => g.Count()), done = 0;
                foreach (var group in groups)
                {
                    token.ThrowIfCancellationRequested();
                    IEnumerable<IEnumerable<FileInfo>> alike = new[] { group };
                    if (options.MatchHash)
                        alike = group.GroupBy(f => { done++; Report(50 + 50.0 * done / total, f.FullName, null); return HashOf(f); }).Where(g => g.Key != null).ToList();
                    else done += group.Count();
                    foreach (var set in alike.Select(g => g.ToList()).Where(s => s.Count > 1))
                    {
                        int id = Interlocked.Increment(ref _groupId);
                        Report(50 + 50.0 * done / total, set[0].FullName,
                            set.Select(f => new FindDataInfo(f) { GroupId = id }).ToList());
                    }
                }
                Report(100, null, null);
            }, token);
        }

        public Task Clean(List<FindDataInfo> files, CancellationToken token)
        {
            return Task.Run(() =>
            {
                foreach (var file in files)
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        var op = new SHFILEOPSTRUCT { wFunc = FO_DELETE, pFrom = file.FullPath + "\0\0", fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI };
                        int rc = SHFileOperation(ref op);
                        if (rc != 0) _logger?.Warn("Moving " + file.FullPath + " to the Recycle Bin failed: " + rc);
                    }
                    catch (Exception e)
                    {
                        _logger?.Error("Moving " + file.FullPath + " to the Recycle Bin", e);
                    }
                }
            }, token);
        }

        private void Walk(string root, DuplicateScanOptions options, List<FileInfo> files, CancellationToken token, double progress)
        {
            var folders = new Stack<DirectoryInfo>();
            folders.Push(new DirectoryInfo(root));
            while (folders.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                var folder = folders.Pop();
                Report(progress, folder.FullName, null);
                try
                {
                    foreach (var sub in folder.EnumerateDirectories())
                        if ((sub.Attributes & FileAttributes.ReparsePoint) == 0) folders.Push(sub);
                    foreach (var file in folder.EnumerateFiles())
                    {
                        if (options.IgnoreBelow && file.Length < options.IgnoreBelowMB * MB) continue;
                        if (options.IgnoreAbove && file.Length > options.IgnoreAboceMB * MB) continue;
                        files.Add(file);
                    }
                }
                catch (Exception e) when (e is UnauthorizedAccessException || e is IOException || e is System.Security.SecurityException)
                {
                    _logger?.Warn("Duplicate scan skipped " + folder.FullName + ": " + e.Message);
                }
            }
        }

        private string HashOf(FileInfo file)
        {
            try
            {
                using (var sha = SHA256.Create())
                using (var stream = file.OpenRead())
                    return Convert.ToBase64String(sha.ComputeHash(stream));
            }
            catch (Exception e)
            {
                _logger?.Warn("Duplicate scan could not read " + file.FullName + ": " + e.Message);
                return null;
            }
        }

        private void Report(double progress, string current, List<FindDataInfo> found)
        {
            DuplicateFileScanProgressUpdated?.Invoke(this, new DuplicateFileScanProgessEventArgs(progress, current, found ?? new List<FindDataInfo>()));
        }

        private const uint FO_DELETE = 3;
        private const ushort FOF_SILENT = 0x4, FOF_NOCONFIRMATION = 0x10, FOF_ALLOWUNDO = 0x40, FOF_NOERRORUI = 0x400;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public uint wFunc;
            public string pFrom;
            public string pTo;
            public ushort fFlags;
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperation(ref SHFILEOPSTRUCT op);
    }
}
