/*
 * Windows cleanup: the previous Windows installation (Windows.old) and the Delivery Optimization
 * cache. Scan measures what each holds; CleanChecked removes the ticked ones and tells what each freed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Services.WindowsCleanup
{
    public class WindowsCleanupService
    {
        public const string PreviousInstallations = "Previous Installations";
        public const string DeliveryOptimization = "Delivery Optimization Files";

        /// <summary>Windows can go back to the previous installation for this long; until then Windows.old starts unticked.</summary>
        public static readonly TimeSpan RollbackPeriod = TimeSpan.FromDays(10);

        private readonly string _systemDrive;
        private readonly string _windows;

        public WindowsCleanupService() : this(SystemDrive(), Environment.GetFolderPath(Environment.SpecialFolder.Windows))
        {
        }

        public WindowsCleanupService(string systemDrive, string windowsFolder)
        {
            _systemDrive = systemDrive;
            _windows = windowsFolder;
        }

        private static string SystemDrive()
        {
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            return string.IsNullOrEmpty(windows) ? "" : Path.GetPathRoot(windows);
        }

        public class Result
        {
            public WindowsCleanupItem Item { get; set; }
            public long Freed { get; set; }
            public string Error { get; set; }
        }

        public List<WindowsCleanupItem> Scan(CancellationToken token)
        {
            var found = new List<WindowsCleanupItem>();
            var old = Path.Combine(_systemDrive, "Windows.old");
            if (Directory.Exists(old))
            {
                var item = new WindowsCleanupItem { Handler = PreviousInstallations, RemoveFolders = true, Folders = { old } };
                item.Bytes = Size(old, token);
                item.DefaultOn = DateTime.UtcNow - Directory.GetCreationTimeUtc(old) > RollbackPeriod;
                if (item.Bytes > 0) found.Add(item);
            }
            var cache = new[]
            {
                Path.Combine(_windows, "ServiceProfiles", "NetworkService", "AppData", "Local", "Microsoft", "Windows", "DeliveryOptimization", "Cache"),
                Path.Combine(_windows, "SoftwareDistribution", "DeliveryOptimization")
            }.Where(Directory.Exists).ToList();
            if (cache.Count > 0)
            {
                var item = new WindowsCleanupItem { Handler = DeliveryOptimization, Folders = cache, DefaultOn = true };
                item.Bytes = cache.Sum(f => Size(f, token));
                if (item.Bytes > 0) found.Add(item);
            }
            return found;
        }

        public List<Result> CleanChecked(List<WindowsCleanupItem> items)
        {
            var results = new List<Result>();
            foreach (var item in items)
            {
                var r = new Result { Item = item };
                foreach (var folder in item.Folders)
                {
                    if (!Directory.Exists(folder)) continue;
                    r.Freed += Empty(folder, r);
                    if (item.RemoveFolders)
                    {
                        try { Directory.Delete(folder, true); }
                        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { r.Error = r.Error ?? e.Message; }
                    }
                }
                results.Add(r);
            }
            return results;
        }

        /// <summary>Deletes every file below the folder that can go, and the emptied subfolders; gives the bytes removed.</summary>
        private static long Empty(string folder, Result r)
        {
            long freed = 0;
            foreach (var file in Files(folder, CancellationToken.None))
            {
                try
                {
                    long length = file.Length;
                    if (file.IsReadOnly) file.IsReadOnly = false;
                    file.Delete();
                    freed += length;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { r.Error = r.Error ?? e.Message; }
            }
            foreach (var dir in Directory.GetDirectories(folder))
            {
                try { Directory.Delete(dir, true); } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
            }
            return freed;
        }

        private static long Size(string folder, CancellationToken token)
        {
            return Files(folder, token).Sum(f => f.Length);
        }

        /// <summary>The files below a folder; folders that cannot be read are passed over.</summary>
        private static IEnumerable<FileInfo> Files(string folder, CancellationToken token)
        {
            var pending = new Stack<DirectoryInfo>();
            pending.Push(new DirectoryInfo(folder));
            while (pending.Count > 0 && !token.IsCancellationRequested)
            {
                var dir = pending.Pop();
                FileSystemInfo[] entries;
                try { entries = dir.GetFileSystemInfos(); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { continue; }
                foreach (var entry in entries)
                {
                    if (entry is DirectoryInfo sub)
                    {
                        // Junctions inside Windows.old point back into the live system: they are not followed.
                        if ((sub.Attributes & FileAttributes.ReparsePoint) == 0) pending.Push(sub);
                    }
                    else yield return (FileInfo)entry;
                }
            }
        }
    }
}
