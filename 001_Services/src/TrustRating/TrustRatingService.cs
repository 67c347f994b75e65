/*
 * Rates programs by their file. A file the lab knows as malicious is Dangerous whatever signs it;
 * otherwise an Authenticode signature makes it Signed by the publisher named in it; the lab's
 * verdict (kept in the local reputation cache, reputation.json, by SHA-256) makes it Known or
 * Suspicious; anything else is Unknown. A hash the cache does not hold is looked up online and the
 * answer is stored; a lab that did not know the file is asked again after a day, and a lab that
 * could not be reached is not asked again for ten minutes. Ratings are also
 * cached per path for the run; inside CachedOnly no file is read and no lookup is made.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Services.AppUpdate;
using Services.Definitions;

namespace Services.TrustRating
{
    public static class TrustRatingService
    {
        public const string LookupPath = "/optimizer/v1/reputation";

        private static readonly ConcurrentDictionary<string, TrustResult> Cache = new ConcurrentDictionary<string, TrustResult>(StringComparer.OrdinalIgnoreCase);
        private static readonly object FileSync = new object();
        private static Dictionary<string, ReputationEntry> _entries = new Dictionary<string, ReputationEntry>(StringComparer.OrdinalIgnoreCase);
        private static string _loadedStamp = "";
        private static DateTime _lookupFailedUtc = DateTime.MinValue;

        [ThreadStatic]
        private static int _cachedOnly;

        /// <summary>One verdict of the lab for a file hash: "malicious", "suspicious", "clean" or "unknown".</summary>
        public class ReputationEntry
        {
            public string Verdict { get; set; }
            public string Publisher { get; set; }
            public DateTime CheckedUtc { get; set; }
        }

        public static string CacheFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.APP_DATA_FOLDER, "reputation.json"); }
        }

        public static TrustResult GetTrustRating(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (_cachedOnly > 0)
            {
                TrustResult known = null;
                TryGetCached(path, ref known);
                return known;
            }
            return Cache.GetOrAdd(path, Rate);
        }

        /// <summary>Fills result from the cache only; it is left as it was when the path was not rated yet.</summary>
        public static void TryGetCached(string path, ref TrustResult result)
        {
            TrustResult cached;
            if (!string.IsNullOrEmpty(path) && Cache.TryGetValue(path, out cached)) result = cached;
        }

        /// <summary>Runs work with ratings taken from the per-path cache only: a path not rated yet gives null.</summary>
        public static T CachedOnly<T>(Func<T> work)
        {
            _cachedOnly++;
            try { return work(); }
            finally { _cachedOnly--; }
        }

        private static TrustResult Rate(string path)
        {
            if (!File.Exists(path)) return new TrustResult { Level = TrustLevel.Unknown, FileMissing = true, Reason = "file missing" };
            ReputationEntry lab = null;
            try { lab = Verdict(FileSubmission.FileSubmissionService.Sha256Of(path)); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            if (lab?.Verdict == "malicious")
                return new TrustResult { Level = TrustLevel.Dangerous, Publisher = lab.Publisher, Reason = "known spyware" };
            try
            {
                var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                var publisher = cert.GetNameInfo(X509NameType.SimpleName, false);
                return new TrustResult { Level = TrustLevel.Signed, Publisher = publisher };
            }
            catch (Exception)
            {
            }
            if (lab?.Verdict == "clean")
                return new TrustResult { Level = TrustLevel.Known, Publisher = lab.Publisher };
            if (lab?.Verdict == "suspicious")
                return new TrustResult { Level = TrustLevel.Suspicious, Publisher = lab.Publisher, Reason = "unsigned and suspicious" };
            return new TrustResult { Level = TrustLevel.Unknown, Reason = "unsigned" };
        }

        /// <summary>The lab's verdict for a hash: from the local cache, else asked online and stored.</summary>
        private static ReputationEntry Verdict(string sha256)
        {
            ReputationEntry entry;
            lock (FileSync)
            {
                Load();
                if (_entries.TryGetValue(sha256, out entry) && (entry.Verdict != "unknown" || DateTime.UtcNow - entry.CheckedUtc < TimeSpan.FromDays(1)))
                    return entry;
            }
            entry = Lookup(sha256);
            if (entry == null) return null;
            lock (FileSync)
            {
                Load();
                _entries[sha256] = entry;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(CacheFile));
                    File.WriteAllText(CacheFile, JsonConvert.SerializeObject(_entries, Formatting.Indented));
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return entry;
        }

        private static ReputationEntry Lookup(string sha256)
        {
            if (DateTime.UtcNow - _lookupFailedUtc < TimeSpan.FromMinutes(10)) return null;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(UpdateServer.ApiBase.TrimEnd('/') + LookupPath + "?sha256=" + sha256);
                request.Timeout = 5000;
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var entry = JsonConvert.DeserializeObject<ReputationEntry>(reader.ReadToEnd());
                    if (entry == null || string.IsNullOrEmpty(entry.Verdict)) return null;
                    entry.CheckedUtc = DateTime.UtcNow;
                    return entry;
                }
            }
            catch (WebException) { _lookupFailedUtc = DateTime.UtcNow; return null; }
            catch (IOException) { _lookupFailedUtc = DateTime.UtcNow; return null; }
            catch (JsonException) { return null; }
        }

        // The cache file is read again whenever it changed (time or size); an unreadable file counts as empty.
        private static void Load()
        {
            try
            {
                var file = new FileInfo(CacheFile);
                var stamp = file.Exists ? file.LastWriteTimeUtc.Ticks + ":" + file.Length : "";
                if (stamp == _loadedStamp) return;
                _loadedStamp = stamp;
                _entries = new Dictionary<string, ReputationEntry>(StringComparer.OrdinalIgnoreCase);
                if (stamp == "") return;
                var read = JsonConvert.DeserializeObject<Dictionary<string, ReputationEntry>>(File.ReadAllText(CacheFile));
                if (read != null)
                    foreach (var e in read) if (e.Value != null) _entries[e.Key] = e.Value;
            }
            catch (Exception)
            {
                _entries = new Dictionary<string, ReputationEntry>(StringComparer.OrdinalIgnoreCase);
            }
        }
    }
}
