/*
 * The MD5 and SHA-256 of the files the spyware scan looks up, kept per file so a file is read once
 * while its size and last write time stay the same. A scan the user starts clears the cache first;
 * a background scan keeps what the scans before it hashed.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using Services.Reporsitories;

namespace Services.Utils
{
    public static class FileHashes
    {
        private class Entry
        {
            public long Length;
            public DateTime WrittenUtc;
            public string Md5;
            public string Sha256;
        }

        private static readonly ConcurrentDictionary<string, Entry> Cache = new ConcurrentDictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The file's MD5 as lower-case hex; throws like File.OpenRead when the file cannot be read.</summary>
        public static string Md5(string path)
        {
            var e = EntryOf(path);
            return e.Md5 ?? (e.Md5 = FileSpywareDefinitionRepository.Hash(MD5.Create(), path));
        }

        /// <summary>The file's SHA-256 as lower-case hex; throws like File.OpenRead when the file cannot be read.</summary>
        public static string Sha256(string path)
        {
            var e = EntryOf(path);
            return e.Sha256 ?? (e.Sha256 = FileSpywareDefinitionRepository.Hash(SHA256.Create(), path));
        }

        /// <summary>Forgets every hash, so the next lookups read the files again.</summary>
        public static void ClearCache()
        {
            Cache.Clear();
        }

        // A cached entry whose file changed size or write time is replaced by an empty one.
        private static Entry EntryOf(string path)
        {
            var info = new FileInfo(path);
            if (!info.Exists) throw new FileNotFoundException("File not found", path);
            var length = info.Length;
            var written = info.LastWriteTimeUtc;
            return Cache.AddOrUpdate(info.FullName,
                _ => new Entry { Length = length, WrittenUtc = written },
                (_, old) => old.Length == length && old.WrittenUtc == written ? old : new Entry { Length = length, WrittenUtc = written });
        }
    }
}
