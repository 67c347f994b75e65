/*
 * Rates programs by their file: a file with an Authenticode signature is Signed by the publisher
 * named in it, any other existing file is Unknown. Ratings are cached per path for the run.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Services.TrustRating
{
    public static class TrustRatingService
    {
        private static readonly ConcurrentDictionary<string, TrustResult> Cache = new ConcurrentDictionary<string, TrustResult>(StringComparer.OrdinalIgnoreCase);

        [ThreadStatic] private static int _cachedOnly;

        public static TrustResult GetTrustRating(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (_cachedOnly > 0) return Cache.TryGetValue(path, out var cached) ? cached : null;
            return Cache.GetOrAdd(path, Rate);
        }

        /// <summary>Runs work with GetTrustRating on this thread giving cached ratings only (null for a path not rated yet).</summary>
        public static T CachedOnly<T>(Func<T> work)
        {
            _cachedOnly++;
            try { return work(); }
            finally { _cachedOnly--; }
        }

        /// <summary>Fills result from the cache only; it is left as it was when the path was not rated yet.</summary>
        public static void TryGetCached(string path, ref TrustResult result)
        {
            TrustResult cached;
            if (!string.IsNullOrEmpty(path) && Cache.TryGetValue(path, out cached)) result = cached;
        }

        private static TrustResult Rate(string path)
        {
            if (!File.Exists(path)) return new TrustResult { Level = TrustLevel.Unknown };
            try
            {
                var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                var publisher = cert.GetNameInfo(X509NameType.SimpleName, false);
                return new TrustResult { Level = TrustLevel.Signed, Publisher = publisher };
            }
            catch (Exception)
            {
                return new TrustResult { Level = TrustLevel.Unknown };
            }
        }
    }
}
