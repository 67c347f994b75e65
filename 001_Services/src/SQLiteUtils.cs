/*
 * Opens the browsers' SQLite databases (cookies, history) for the scans. A database the browser
 * holds locked is read from a scan copy instead, and the item is recorded with the program holding
 * it (InUseBy) and, during an unattended scan, as open then (OpenUnattended), so the clean can say
 * which browsers were left alone and recheck them once closed. FixOutOfProcess hands the clean to
 * its owner once no scan connection or copy is left in the way.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Services.Definitions;
using Services.Models;

namespace Services
{
    public static class SQLiteUtils
    {
        /// <summary>The scan copies of locked databases.</summary>
        public static string ScanCopyFolder { get; set; } = Path.Combine(Path.GetTempPath(), Constants.APP_DATA_FOLDER, "scan-copies");

        /// <summary>Item ("Chrome cookies") to the program that held its database during the scan.</summary>
        public static ConcurrentDictionary<string, string> InUseBy { get; } = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Items whose database was open (locked) while an unattended scan ran, with the time.</summary>
        public static ConcurrentDictionary<string, DateTime> OpenUnattended { get; } = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Whether the running scan is an unattended (scheduled or background) one.</summary>
        public static Func<bool> Unattended { get; set; } = () => false;

        /// <summary>
        /// Opens the database read-only. When the browser holds it locked, the file (with its
        /// journal) is copied aside and the copy is opened; the item is then recorded as in use by
        /// the holder. Null when the database is missing or cannot be read at all.
        /// </summary>
        public static SQLiteConnection OpenForScan(string dbPath, string item, string holder)
        {
            if (!File.Exists(dbPath)) return null;
            var conn = TryOpen(dbPath, true);
            if (conn != null) return conn;

            InUseBy[item] = holder;
            if (Unattended?.Invoke() == true) OpenUnattended[item] = DateTime.UtcNow;
            try
            {
                Directory.CreateDirectory(ScanCopyFolder);
                var copy = Path.Combine(ScanCopyFolder, Guid.NewGuid().ToString("N") + "_" + Path.GetFileName(dbPath));
                CopyShared(dbPath, copy);
                foreach (var side in new[] { "-wal", "-journal" })
                    if (File.Exists(dbPath + side)) CopyShared(dbPath + side, copy + side);
                return TryOpen(copy, false);
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>Removes every scan copy left by the last scan.</summary>
        public static void ClearScanCopies()
        {
            SQLiteConnection.ClearAllPools();
            if (!Directory.Exists(ScanCopyFolder)) return;
            foreach (var f in Directory.GetFiles(ScanCopyFolder))
            {
                try { File.Delete(f); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// Cleans the errors through their owner once the scan's connections and copies are gone,
        /// so the clean works on the browsers' own databases.
        /// </summary>
        public static Task FixOutOfProcess(IEnumerable<ErrorModel> errors, IErrorRemover owner, CancellationToken token)
        {
            try { ClearScanCopies(); } catch (Exception) { }
            token.ThrowIfCancellationRequested();
            return owner.RemoveErrors(errors, token);
        }

        // A locked database makes the first read fail with "database is locked"; that, like a
        // file the browser keeps open exclusively, means the copy is needed.
        private static SQLiteConnection TryOpen(string path, bool original)
        {
            var conn = new SQLiteConnection("Data Source=" + path + ";Version=3;Read Only=True;FailIfMissing=True;" + (original ? "Default Timeout=1;" : ""));
            try
            {
                conn.Open();
                using (var cmd = new SQLiteCommand("SELECT count(*) FROM sqlite_master;", conn)) cmd.ExecuteScalar();
                return conn;
            }
            catch (SQLiteException)
            {
                conn.Dispose();
                return null;
            }
            catch (IOException)
            {
                conn.Dispose();
                return null;
            }
        }

        private static void CopyShared(string from, string to)
        {
            using (var src = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var dst = new FileStream(to, FileMode.Create, FileAccess.Write))
                src.CopyTo(dst);
        }
    }

}
