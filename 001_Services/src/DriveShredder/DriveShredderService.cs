/*
 * Wipes the drives it is given, one after another. The free-space wipe fills the drive's free space
 * with files written in the passes the ShredType names and deletes them again, so nothing deleted
 * earlier can be read back. The full-drive wipe shreds every file on the drive and then quick-
 * formats it with its own file system. A drive that goes missing is skipped and listed as removed;
 * one whose format fails is listed too.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Services.FileShred;
using Services.Interfaces.DriveShredder;
using Services.Models.Antispyware;

namespace Services.DriveShredder
{
    public class DriveShredderService : IDriveShredderService
    {
        public const string StageAnalyzing = "Analyzing drive";
        public const string StageShredding = "Shredding drive";
        public const string StageClearing = "Clearing data..";
        public const string StageFinished = "Drive shred finished";
        const long FillFileSize = 1024L * 1024 * 1024;
        const int BlockSize = 3 * 21 * 1024;

        private CancellationTokenSource _cts;
        private Task _running = Task.FromResult(0);

        public event EventHandler<DriveShredderProgressEventArgs> DriveShredderProgressUpdated;

        /// <summary>The drives that were gone when their turn came or during their wipe.</summary>
        public List<string> RemovedDrives { get; } = new List<string>();
        /// <summary>The drives whose files were shredded but whose format failed.</summary>
        public List<string> FormatFailedDrives { get; } = new List<string>();

        public Task StartDriveShredding(List<SpywareOptionInfo> drives, ShredOperation operation, ShredType shredType, CancellationToken token)
        {
            _cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            var cancel = _cts.Token;
            RemovedDrives.Clear();
            FormatFailedDrives.Clear();
            _running = Task.Run(() =>
            {
                for (int i = 0; i < drives.Count; i++)
                {
                    var drive = drives[i];
                    var root = drive.Paths?.FirstOrDefault() ?? drive.Drive;
                    var name = drive.DisplayName ?? root;
                    Action<string, double, string, double> report = (stage, progress, message, eta) =>
                        DriveShredderProgressUpdated?.Invoke(this, new DriveShredderProgressEventArgs
                        {
                            CurrentDrive = i + 1, TotalDrives = drives.Count, DriveName = name,
                            Stage = stage, StageProgress = progress, FileNameOrMessage = message, EtaMS = eta,
                        });
                    try
                    {
                        if (cancel.IsCancellationRequested) break;
                        if (!Directory.Exists(root ?? "")) { RemovedDrives.Add(name); continue; }
                        if (operation == ShredOperation.ShredFullDrive) WipeWholeDrive(root, name, shredType, report, cancel);
                        else WipeFreeSpace(root, shredType, report, cancel);
                        report(StageFinished, 100, name, 0);
                    }
                    catch (OperationCanceledException) { break; }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    {
                        // A drive pulled out mid-wipe shows up as an I/O failure on a root that is gone.
                        if (!Directory.Exists(root)) RemovedDrives.Add(name);
                        else report(StageFinished, 100, e.Message, 0);
                    }
                }
            });
            return _running;
        }

        public Task CancelDriveShredding()
        {
            _cts?.Cancel();
            return _running.ContinueWith(_ => { });
        }

        /// <summary>Shreds every file below the root, removes the folders, then formats the drive.</summary>
        private void WipeWholeDrive(string root, string name, ShredType shredType, Action<string, double, string, double> report, CancellationToken token)
        {
            report(StageAnalyzing, 0, root, -1);
            var files = AllFiles(root, token).ToList();
            report(StageAnalyzing, 100, files.Count + " files", -1);

            var watch = Stopwatch.StartNew();
            for (int n = 0; n < files.Count; n++)
            {
                token.ThrowIfCancellationRequested();
                FileShredService.ShredFile(files[n], shredType, token);
                double eta = n == 0 ? -1 : watch.Elapsed.TotalMilliseconds / (n + 1) * (files.Count - n - 1);
                report(StageShredding, 100.0 * (n + 1) / files.Count, files[n], eta);
            }
            foreach (var dir in SafeDirectories(root))
            {
                try { Directory.Delete(dir, true); }
                catch (Exception) { }
            }

            report(StageClearing, 0, name, -1);
            if (!Format(root)) FormatFailedDrives.Add(name);
        }

        /// <summary>
        /// Fills the free space with files of the pass patterns (each later pass rewrites them in
        /// place), then deletes them.
        /// </summary>
        private void WipeFreeSpace(string root, ShredType shredType, Action<string, double, string, double> report, CancellationToken token)
        {
            report(StageAnalyzing, 0, root, -1);
            long free = new DriveInfo(root).AvailableFreeSpace;
            var passes = FileShredService.PassesOf(shredType);
            if (passes.Length == 0) passes = new byte[][] { new byte[] { 0x00 } };
            var folder = Path.Combine(root, "DraleRelWipe-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            report(StageAnalyzing, 100, folder, -1);
            var files = new List<string>();
            try
            {
                long total = Math.Max(1, free) * passes.Length, done = 0;
                var watch = Stopwatch.StartNew();
                var block = new byte[BlockSize];
                var random = new Random();
                for (int pass = 0; pass < passes.Length; pass++)
                {
                    var pattern = passes[pass];
                    if (pattern != null) for (int b = 0; b < block.Length; b++) block[b] = pattern[b % pattern.Length];
                    int fileIndex = 0;
                    bool full = false;
                    while (!full)
                    {
                        token.ThrowIfCancellationRequested();
                        // The first pass makes the files; later passes rewrite the same files.
                        if (pass > 0 && fileIndex >= files.Count) break;
                        if (pass == 0) files.Add(Path.Combine(folder, "fill" + fileIndex + ".tmp"));
                        var file = files[fileIndex++];
                        using (var stream = new FileStream(file, pass == 0 ? FileMode.CreateNew : FileMode.Open, FileAccess.Write, FileShare.None, BlockSize, FileOptions.WriteThrough))
                        {
                            long limit = pass == 0 ? FillFileSize : stream.Length;
                            for (long written = 0; written < limit; written += block.Length)
                            {
                                token.ThrowIfCancellationRequested();
                                if (pattern == null) random.NextBytes(block);
                                int count = (int)Math.Min(block.Length, limit - written);
                                try { stream.Write(block, 0, count); stream.Flush(true); }
                                catch (IOException) when (pass == 0 && Directory.Exists(root)) { full = true; break; }
                                done += count;
                                double eta = done == 0 ? -1 : watch.Elapsed.TotalMilliseconds / done * Math.Max(0, total - done);
                                if (written % (64 * block.Length) == 0) report(StageShredding, Math.Min(100, 100.0 * done / total), file, eta);
                            }
                        }
                    }
                }
            }
            finally
            {
                report(StageClearing, 0, folder, -1);
                try { Directory.Delete(folder, true); }
                catch (Exception) { }
            }
        }

        /// <summary>A quick format with the drive's own file system; false when it cannot be done.</summary>
        private static bool Format(string root)
        {
            try
            {
                var info = new DriveInfo(root);
                var letter = info.Name.TrimEnd('\\', '/');
                var args = letter + " /FS:" + (string.IsNullOrEmpty(info.DriveFormat) ? "NTFS" : info.DriveFormat) + " /Q /Y"
                    + (string.IsNullOrEmpty(info.VolumeLabel) ? "" : " /V:" + info.VolumeLabel);
                var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "format.com"), args)
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
                };
                using (var p = Process.Start(start))
                {
                    p.StandardInput.WriteLine();
                    p.WaitForExit();
                    return p.ExitCode == 0;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static IEnumerable<string> AllFiles(string root, CancellationToken token)
        {
            var pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                var dir = pending.Pop();
                string[] files = new string[0];
                try { files = Directory.GetFiles(dir); }
                catch (Exception) { }
                foreach (var f in files) yield return f;
                foreach (var d in SafeDirectories(dir)) pending.Push(d);
            }
        }

        private static string[] SafeDirectories(string dir)
        {
            try { return Directory.GetDirectories(dir); }
            catch (Exception) { return new string[0]; }
        }
    }
}
