/*
 * Finds deleted files on an NTFS drive by reading its master file table straight from the volume:
 * every file record no longer in use still names the file, its folder, its size and where its
 * data lay. The chance of getting a file back is judged from the volume bitmap (are its clusters
 * still free?). Recover copies what is left to a folder on another drive. Needs administrator
 * rights on Windows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace Services.FileRecovery
{
    public enum RecoveryChance
    {
        Excellent,
        Partial,
        Overwritten
    }

    public class DeletedFile
    {
        public string Name { get; set; }
        public string Folder { get; set; }
        public long Size { get; set; }
        public DateTime? Modified { get; set; }
        public RecoveryChance Chance { get; set; }
        internal long Record { get; set; }
        internal byte[] Resident { get; set; }
        internal List<Tuple<long, long>> Runs { get; set; } = new List<Tuple<long, long>>();
        internal long ParentRecord { get; set; }
    }

    public class NtfsRecoveryService : IDisposable
    {
        private readonly string _letter;
        private FileStream _volume;
        private int _clusterSize;
        private int _recordSize;
        private List<Tuple<long, long>> _mftRuns;
        private byte[] _bitmap;

        public NtfsRecoveryService(string letter)
        {
            _letter = letter.TrimEnd('\\', ':');
        }

        /// <summary>A recovery target must be on another drive, so the recovered data cannot overwrite what is still to be found.</summary>
        public static bool IsSafeTarget(string driveRoot, string folder)
        {
            if (string.IsNullOrEmpty(folder)) return false;
            return !string.Equals(RootOf(folder), RootOf(driveRoot ?? ""), StringComparison.OrdinalIgnoreCase);
        }

        // "C:" for any path on drive C, whatever system reads it.
        private static string RootOf(string path)
        {
            if (path.Length >= 2 && path[1] == ':') return path.Substring(0, 2);
            return (Path.GetPathRoot(path) ?? "").TrimEnd('\\', '/');
        }

        /// <summary>Reads up to maxRecords file records and returns the deleted files with their folders.</summary>
        public Task<List<DeletedFile>> ScanDeleted(CancellationToken token, Action<double> progress, int maxRecords)
        {
            // The scan runs on the caller's thread (callers start it on a worker and dispose the
            // service when the returned task is handed back), so the task comes back finished.
            var done = new TaskCompletionSource<List<DeletedFile>>();
            try { done.SetResult(Scan(token, progress, maxRecords)); }
            catch (OperationCanceledException) { done.SetCanceled(); }
            catch (Exception e) { done.SetException(e); }
            return done.Task;
        }

        private List<DeletedFile> Scan(CancellationToken token, Action<double> progress, int maxRecords)
        {
            Open();
            long total = Math.Min(maxRecords, _mftRuns.Sum(r => r.Item2) * _clusterSize / _recordSize);
            var found = new List<DeletedFile>();
            var folders = new Dictionary<long, Tuple<string, long>>();
            for (long n = 0; n < total; n++)
            {
                token.ThrowIfCancellationRequested();
                if (n % 1000 == 0) progress?.Invoke((double)n / total);
                var record = ReadRecord(n);
                if (record == null) continue;
                var f = ParseRecord(record, n);
                if (f == null) continue;
                bool inUse = (BitConverter.ToUInt16(record, 22) & 1) != 0;
                bool directory = (BitConverter.ToUInt16(record, 22) & 2) != 0;
                if (directory) { if (inUse) folders[n] = Tuple.Create(f.Name, f.ParentRecord); continue; }
                if (inUse) continue;
                f.Chance = ChanceOf(f);
                found.Add(f);
            }
            foreach (var f in found) f.Folder = PathOf(f.ParentRecord, folders);
            progress?.Invoke(1.0);
            return found;
        }

        /// <summary>Writes what is left of the file into the folder; the path written, null when nothing could be read.</summary>
        public string Recover(DeletedFile file, string folder)
        {
            Open();
            var target = Path.Combine(folder, file.Name);
            for (int i = 1; File.Exists(target); i++)
                target = Path.Combine(folder, Path.GetFileNameWithoutExtension(file.Name) + " (" + i + ")" + Path.GetExtension(file.Name));
            using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write))
            {
                if (file.Resident != null) { output.Write(file.Resident, 0, file.Resident.Length); return target; }
                long left = file.Size;
                var buffer = new byte[_clusterSize];
                foreach (var run in file.Runs)
                    for (long c = 0; c < run.Item2 && left > 0; c++)
                    {
                        _volume.Seek((run.Item1 + c) * _clusterSize, SeekOrigin.Begin);
                        int read = _volume.Read(buffer, 0, _clusterSize);
                        int take = (int)Math.Min(left, read);
                        output.Write(buffer, 0, take);
                        left -= take;
                    }
            }
            return target;
        }

        public void Dispose()
        {
            _volume?.Dispose();
            _volume = null;
        }

        private void Open()
        {
            if (_volume != null) return;
            var handle = CreateFile(@"\\.\" + _letter + ":", 0x80000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            if (handle.IsInvalid) throw new IOException("Drive " + _letter + ": cannot be read (error " + Marshal.GetLastWin32Error() + ").");
            _volume = new FileStream(handle, FileAccess.Read);
            var boot = new byte[512];
            _volume.Read(boot, 0, 512);
            if (Encoding.ASCII.GetString(boot, 3, 4) != "NTFS") throw new IOException("Drive " + _letter + ": is not an NTFS drive.");
            _clusterSize = BitConverter.ToUInt16(boot, 11) * boot[13];
            sbyte perRecord = (sbyte)boot[64];
            _recordSize = perRecord > 0 ? perRecord * _clusterSize : 1 << -perRecord;
            long mftCluster = BitConverter.ToInt64(boot, 48);
            // Record 0 describes the table itself (which may lie in pieces), record 6 the cluster bitmap.
            _mftRuns = new List<Tuple<long, long>> { Tuple.Create(mftCluster, 16L) };
            _mftRuns = ParseRecord(ReadRecord(0), 0).Runs;
            var bitmap = ParseRecord(ReadRecord(6), 6);
            _bitmap = ReadAll(bitmap);
        }

        private byte[] ReadAll(DeletedFile f)
        {
            if (f.Resident != null) return f.Resident;
            var data = new MemoryStream();
            var buffer = new byte[_clusterSize];
            foreach (var run in f.Runs)
                for (long c = 0; c < run.Item2; c++)
                {
                    _volume.Seek((run.Item1 + c) * _clusterSize, SeekOrigin.Begin);
                    data.Write(buffer, 0, _volume.Read(buffer, 0, _clusterSize));
                }
            return data.ToArray();
        }

        private byte[] ReadRecord(long n)
        {
            long offset = n * _recordSize;
            foreach (var run in _mftRuns)
            {
                long bytes = run.Item2 * _clusterSize;
                if (offset < bytes)
                {
                    var record = new byte[_recordSize];
                    _volume.Seek(run.Item1 * _clusterSize + offset, SeekOrigin.Begin);
                    if (_volume.Read(record, 0, _recordSize) < _recordSize) return null;
                    return ApplyFixups(record) ? record : null;
                }
                offset -= bytes;
            }
            return null;
        }

        // Each 512-byte sector of a record ends with a check value that the fixup array replaces.
        internal static bool ApplyFixups(byte[] record)
        {
            if (record.Length < 48 || Encoding.ASCII.GetString(record, 0, 4) != "FILE") return false;
            int at = BitConverter.ToUInt16(record, 4), count = BitConverter.ToUInt16(record, 6);
            for (int i = 1; i < count; i++)
            {
                int end = i * 512 - 2;
                if (end + 1 >= record.Length || at + 2 * i + 1 >= record.Length) return false;
                if (record[end] != record[at] || record[end + 1] != record[at + 1]) return false;
                record[end] = record[at + 2 * i];
                record[end + 1] = record[at + 2 * i + 1];
            }
            return true;
        }

        /// <summary>The file's name (its long name), parent folder record, times and data from one record.</summary>
        internal static DeletedFile ParseRecord(byte[] record, long number)
        {
            if (record == null) return null;
            var f = new DeletedFile { Record = number };
            int pos = BitConverter.ToUInt16(record, 20);
            int nameSpaceSeen = -1;
            while (pos + 16 <= record.Length)
            {
                uint type = BitConverter.ToUInt32(record, pos);
                if (type == 0xFFFFFFFF) break;
                int length = BitConverter.ToInt32(record, pos + 4);
                if (length <= 0 || pos + length > record.Length) break;
                bool nonResident = record[pos + 8] != 0;
                if (type == 0x30 && !nonResident)
                {
                    int v = pos + BitConverter.ToUInt16(record, pos + 20);
                    int nameSpace = record[v + 65];
                    // The DOS 8.3 name is used only when there is no other.
                    if (nameSpace != 2 || nameSpaceSeen < 0)
                    {
                        f.ParentRecord = BitConverter.ToInt64(record, v) & 0xFFFFFFFFFFFF;
                        long modified = BitConverter.ToInt64(record, v + 16);
                        f.Modified = modified > 0 ? DateTime.FromFileTimeUtc(modified) : (DateTime?)null;
                        f.Name = Encoding.Unicode.GetString(record, v + 66, record[v + 64] * 2);
                        nameSpaceSeen = nameSpace;
                    }
                }
                else if (type == 0x80 && record[pos + 9] == 0)
                {
                    if (!nonResident)
                    {
                        int size = BitConverter.ToInt32(record, pos + 16);
                        f.Resident = new byte[size];
                        Buffer.BlockCopy(record, pos + BitConverter.ToUInt16(record, pos + 20), f.Resident, 0, size);
                        f.Size = size;
                    }
                    else
                    {
                        f.Size = BitConverter.ToInt64(record, pos + 48);
                        f.Runs = Runs(record, pos + BitConverter.ToUInt16(record, pos + 32), pos + length);
                    }
                }
                pos += length;
            }
            return f.Name == null && number > 11 ? null : f;
        }

        // A run list: per run, a header byte giving the sizes of the length and of the (signed,
        // relative) start cluster that follow.
        internal static List<Tuple<long, long>> Runs(byte[] record, int pos, int end)
        {
            var runs = new List<Tuple<long, long>>();
            long cluster = 0;
            while (pos < end && record[pos] != 0)
            {
                int lenBytes = record[pos] & 0xF, offBytes = record[pos] >> 4;
                long length = 0, offset = 0;
                for (int i = 0; i < lenBytes; i++) length |= (long)record[pos + 1 + i] << (8 * i);
                for (int i = 0; i < offBytes; i++) offset |= (long)record[pos + 1 + lenBytes + i] << (8 * i);
                if (offBytes > 0 && (record[pos + lenBytes + offBytes] & 0x80) != 0) offset -= 1L << (8 * offBytes);
                pos += 1 + lenBytes + offBytes;
                if (offBytes == 0) continue;   // a sparse run has no clusters on disk
                cluster += offset;
                runs.Add(Tuple.Create(cluster, length));
            }
            return runs;
        }

        private RecoveryChance ChanceOf(DeletedFile f)
        {
            if (f.Resident != null) return RecoveryChance.Excellent;
            long used = 0, all = 0;
            foreach (var run in f.Runs)
                for (long c = run.Item1; c < run.Item1 + run.Item2; c++, all++)
                    if (_bitmap == null || c / 8 >= _bitmap.Length || (_bitmap[c / 8] & (1 << (int)(c % 8))) != 0) used++;
            if (all == 0 || used == 0) return RecoveryChance.Excellent;
            return used < all ? RecoveryChance.Partial : RecoveryChance.Overwritten;
        }

        private string PathOf(long parent, Dictionary<long, Tuple<string, long>> folders)
        {
            var parts = new List<string>();
            // Record 5 is the root folder; a loop or a missing folder ends the walk.
            for (int depth = 0; parent != 5 && depth < 64; depth++)
            {
                Tuple<string, long> folder;
                if (!folders.TryGetValue(parent, out folder)) { parts.Add("?"); break; }
                parts.Add(folder.Item1);
                parent = folder.Item2;
            }
            parts.Reverse();
            return _letter + ":\\" + string.Join("\\", parts);
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
    }
}
