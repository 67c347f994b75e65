/*
 * Shreds files: each file is overwritten in place with the passes its ShredType names (none for a
 * simple deletion, one for the uninstaller's leftovers, 3, 7 or 35 for the shredder), cut to zero
 * length, renamed to a random name and deleted. A folder is shredded file by file and then removed.
 * Each file is reported to the subscribers with how it ended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Services.Interfaces;
using Services.Models.FileShred;

namespace Services.FileShred
{
    public class FileShredService : IFileShredService
    {
        const int BlockSize = 3 * 21 * 1024;
        const int SharingViolation = 32;
        const int LockViolation = 33;

        /// <summary>A null pattern is a pass of random bytes.</summary>
        static readonly byte[][] ThreePasses = { new byte[] { 0x00 }, new byte[] { 0xFF }, null };
        static readonly byte[][] SevenPasses = { new byte[] { 0x00 }, new byte[] { 0xFF }, null, new byte[] { 0x96 }, new byte[] { 0x00 }, new byte[] { 0xFF }, null };
        static readonly byte[][] ThirtyFivePasses = Gutmann();

        private readonly List<Action<FileShredProgressInfo>> _subscribers = new List<Action<FileShredProgressInfo>>();

        public IDisposable Subscribe(Action<FileShredProgressInfo> onFile)
        {
            if (onFile == null) return null;
            lock (_subscribers) _subscribers.Add(onFile);
            return new Scanning.Unsubscriber(() => { lock (_subscribers) _subscribers.Remove(onFile); });
        }

        public Task ShredAsync(IEnumerable<string> filesOrFolders, ulong totalFileCount, ShredType shredType, CancellationToken token)
        {
            var items = (filesOrFolders ?? Enumerable.Empty<string>()).ToList();
            return Task.Run(() =>
            {
                ulong index = 0;
                foreach (var item in items)
                {
                    token.ThrowIfCancellationRequested();
                    if (!string.IsNullOrEmpty(item) && Directory.Exists(item))
                    {
                        foreach (var file in FilesBelow(item))
                        {
                            token.ThrowIfCancellationRequested();
                            Report(file, ++index, totalFileCount, ShredFile(file, shredType, token));
                        }
                        RemoveFolders(item);
                    }
                    else
                    {
                        Report(item, ++index, totalFileCount, ShredFile(item, shredType, token));
                    }
                }
            }, token);
        }

        /// <summary>Overwrites, truncates, renames and deletes one file, and says how it ended.</summary>
        public static FileShredStatus ShredFile(string path, ShredType shredType, CancellationToken token)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return FileShredStatus.FileNotFound;
            try
            {
                var attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);

                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
                {
                    long length = stream.Length;
                    foreach (var pattern in PassesOf(shredType))
                    {
                        stream.Position = 0;
                        Overwrite(stream, length, pattern, token);
                        stream.Flush(true);
                    }
                    stream.SetLength(0);
                }

                // The random name hides the original one in the folder's records.
                var renamed = Path.Combine(Path.GetDirectoryName(path) ?? "", Path.GetRandomFileName());
                File.Move(path, renamed);
                File.Delete(renamed);
                return FileShredStatus.Success;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (IOException e) when ((e.HResult & 0xFFFF) == SharingViolation || (e.HResult & 0xFFFF) == LockViolation)
            {
                return FileShredStatus.InUse;
            }
            catch (FileNotFoundException)
            {
                return FileShredStatus.FileNotFound;
            }
            catch (Exception)
            {
                return FileShredStatus.Error;
            }
        }

        /// <summary>The overwrite passes of a shred type, in order.</summary>
        public static byte[][] PassesOf(ShredType shredType)
        {
            switch (shredType)
            {
                case ShredType.Overwrite3: return ThreePasses;
                case ShredType.Overwrite7: return SevenPasses;
                case ShredType.Overwrite35: return ThirtyFivePasses;
                case ShredType.Bleach: return new[] { new byte[] { 0x00 } };
                case ShredType.SpaceFiller: return new byte[][] { null };
                default: return new byte[0][];
            }
        }

        private static void Overwrite(Stream stream, long length, byte[] pattern, CancellationToken token)
        {
            // The block size is a multiple of three, so every block of a one- or three-byte
            // pattern starts at the pattern's first byte.
            var block = new byte[BlockSize];
            if (pattern != null)
                for (int i = 0; i < block.Length; i++) block[i] = pattern[i % pattern.Length];
            using (var random = pattern == null ? RandomNumberGenerator.Create() : null)
            {
                long left = length;
                while (left > 0)
                {
                    token.ThrowIfCancellationRequested();
                    if (random != null) random.GetBytes(block);
                    int count = (int)Math.Min(block.Length, left);
                    stream.Write(block, 0, count);
                    left -= count;
                }
            }
        }

        /// <summary>Four random passes, the 27 patterns of the 35-pass method, four random passes.</summary>
        private static byte[][] Gutmann()
        {
            var passes = new List<byte[]> { null, null, null, null, new byte[] { 0x55 }, new byte[] { 0xAA } };
            var triples = new[] { new byte[] { 0x92, 0x49, 0x24 }, new byte[] { 0x49, 0x24, 0x92 }, new byte[] { 0x24, 0x92, 0x49 } };
            passes.AddRange(triples);
            for (int b = 0; b < 16; b++) passes.Add(new[] { (byte)(b * 0x11) });
            passes.AddRange(triples);
            passes.Add(new byte[] { 0x6D, 0xB6, 0xDB });
            passes.Add(new byte[] { 0xB6, 0xDB, 0x6D });
            passes.Add(new byte[] { 0xDB, 0x6D, 0xB6 });
            passes.AddRange(new byte[][] { null, null, null, null });
            return passes.ToArray();
        }

        private static IEnumerable<string> FilesBelow(string folder)
        {
            var pending = new Stack<string>();
            pending.Push(folder);
            while (pending.Count > 0)
            {
                var dir = pending.Pop();
                string[] files = new string[0], dirs = new string[0];
                try
                {
                    files = Directory.GetFiles(dir);
                    dirs = Directory.GetDirectories(dir);
                }
                catch (Exception) { }
                foreach (var f in files) yield return f;
                foreach (var d in dirs) pending.Push(d);
            }
        }

        /// <summary>Removes the folder and its subfolders from the bottom up; one that still holds a file stays.</summary>
        private static void RemoveFolders(string folder)
        {
            try
            {
                foreach (var sub in Directory.GetDirectories(folder)) RemoveFolders(sub);
                Directory.Delete(folder, false);
            }
            catch (Exception) { }
        }

        private void Report(string file, ulong index, ulong total, FileShredStatus status)
        {
            var info = new FileShredProgressInfo { CurrentFile = file, ShredFileIndex = index, TotalShredFileCount = Math.Max(total, index), Status = status };
            List<Action<FileShredProgressInfo>> subscribers;
            lock (_subscribers) subscribers = _subscribers.ToList();
            foreach (var s in subscribers) s(info);
        }
    }
}
