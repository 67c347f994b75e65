/*
 * The spyware definitions the definitions update keeps in the product's data folder: a file is
 * spyware when its MD5 or SHA-256 is listed. LookupFile hashes a file and returns its definition;
 * ApplyDelta takes the update's additions and removals in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Security.Cryptography;
using Services.Interfaces;
using Services.Models.Antispyware;

namespace Services.Reporsitories
{
    public class FileSpywareDefinitionRepository : RepositoryBase
    {
        const string CREATE_TABLE =
            @"CREATE TABLE IF NOT EXISTS [FileSpyware] ([Name] TEXT, [Md5] TEXT, [Sha256] TEXT, [IsSuspiciousNew] INTEGER NOT NULL DEFAULT 0);";
        const string DELETE_BY_HASH =
            @"DELETE FROM [FileSpyware] WHERE (@Md5 IS NOT NULL AND lower([Md5]) = @Md5) OR (@Sha256 IS NOT NULL AND lower([Sha256]) = @Sha256);";
        const string INSERT_DEFINITION =
            @"INSERT INTO [FileSpyware] ([Name], [Md5], [Sha256], [IsSuspiciousNew]) VALUES (@Name, @Md5, @Sha256, @IsSuspiciousNew);";

        const string SELECT_BY_HASH =
            @"SELECT [Name], [Md5], [Sha256], [IsSuspiciousNew] FROM [FileSpyware] WHERE lower([Md5]) = @Md5 OR lower([Sha256]) = @Sha256 LIMIT 1;";

        private readonly string _dbFile;

        public FileSpywareDefinitionRepository() : this(null, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel", "FennoLin.SPY.db"))
        {
        }

        public FileSpywareDefinitionRepository(ILog logger, string dbFile) : base(logger)
        {
            _dbFile = dbFile;
        }

        /// <summary>False until the definitions update has put the database in place.</summary>
        public bool IsRepositoryAvailable => File.Exists(_dbFile);

        public override string GetDatabaseFileName()
        {
            return Path.GetFileName(_dbFile);
        }

        protected override string GetDbPath()
        {
            return _dbFile;
        }

        /// <summary>The definition matching the file's hashes; null when none does or the file cannot be read.</summary>
        public FileSpywareDefinition LookupFile(string path)
        {
            if (!IsRepositoryAvailable || string.IsNullOrEmpty(path)) return null;
            string md5, sha256;
            try
            {
                md5 = Utils.FileHashes.Md5(path);
                sha256 = Utils.FileHashes.Sha256(path);
            }
            catch (Exception)
            {
                return null;
            }
            FileSpywareDefinition found = null;
            ExecuteReaderQuery(SELECT_BY_HASH, reader =>
            {
                if (reader != null && reader.Read())
                    found = new FileSpywareDefinition
                    {
                        Name = reader["Name"] as string,
                        Md5 = reader["Md5"] as string,
                        Sha256 = reader["Sha256"] as string,
                        IsSuspiciousNew = Convert.ToInt32(reader["IsSuspiciousNew"]) != 0,
                    };
            }, new Dictionary<string, object> { { "Md5", md5 }, { "Sha256", sha256 } });
            return found;
        }

        /// <summary>The database's definitions version; 0 before the first update.</summary>
        public int DefinitionsVersion => IsRepositoryAvailable ? GetVersion() : 0;

        /// <summary>
        /// Removes the removals, replaces or adds the additions (matched by hash) and stamps the new
        /// version, all in one transaction: either all of it lands or none. False when it failed.
        /// </summary>
        public bool ApplyDelta(IEnumerable<FileSpywareDefinition> additions, IEnumerable<FileSpywareDefinition> removals, int version)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_dbFile)));
                using (var conn = OpenConnection())
                using (var transaction = conn.BeginTransaction())
                {
                    Run(conn, transaction, CREATE_TABLE, null);
                    foreach (var r in removals) Run(conn, transaction, DELETE_BY_HASH, r);
                    foreach (var a in additions)
                    {
                        Run(conn, transaction, DELETE_BY_HASH, a);
                        Run(conn, transaction, INSERT_DEFINITION, a);
                    }
                    // PRAGMA takes no parameters; the value is an int.
                    Run(conn, transaction, "PRAGMA user_version = " + version + ";", null);
                    transaction.Commit();
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger?.Error("Definitions update could not be applied", ex);
                return false;
            }
        }

        static void Run(SQLiteConnection conn, SQLiteTransaction transaction, string sql, FileSpywareDefinition d)
        {
            using (var cmd = new SQLiteCommand(sql, conn, transaction))
            {
                if (d != null)
                {
                    cmd.Parameters.AddWithValue("@Name", d.Name);
                    cmd.Parameters.AddWithValue("@Md5", Lower(d.Md5));
                    cmd.Parameters.AddWithValue("@Sha256", Lower(d.Sha256));
                    cmd.Parameters.AddWithValue("@IsSuspiciousNew", d.IsSuspiciousNew ? 1 : 0);
                }
                cmd.ExecuteNonQuery();
            }
        }

        static string Lower(string hash)
        {
            return string.IsNullOrWhiteSpace(hash) ? null : hash.Trim().ToLowerInvariant();
        }

        public static string Hash(HashAlgorithm algorithm, string path)
        {
            using (algorithm)
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
}
