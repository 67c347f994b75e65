/*
 * The spyware definitions the definitions update keeps in the product's data folder: a file is
 * spyware when its MD5 or SHA-256 is listed. LookupFile hashes a file and returns its definition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Services.Interfaces;
using Services.Models.Antispyware;

namespace Services.Reporsitories
{
    public class FileSpywareDefinitionRepository : RepositoryBase
    {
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
                md5 = Hash(MD5.Create(), path);
                sha256 = Hash(SHA256.Create(), path);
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
            }, new Dictionary<string, object> { { "@Md5", md5 }, { "@Sha256", sha256 } });
            return found;
        }

        public static string Hash(HashAlgorithm algorithm, string path)
        {
            using (algorithm)
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
}
