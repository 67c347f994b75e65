/*
 * Fingerprints of programs nobody vouches for. The screens note every program they list; those
 * not rated Signed, Known, Safe or Dangerous are kept in unknown-items.json (at most 500, each
 * path once). SendDue sends the hash, name, size and kind of the ones still unknown to the lab,
 * only while the user's "send fingerprints of unknown files" setting and the file-submission
 * switch are on; a hash sent once is not sent again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Services.AppUpdate;
using Services.Definitions;
using Services.FileSubmission;
using Services.TrustRating;

namespace Services.Reputation
{
    public static class UnknownItems
    {
        public const string SendPath = "/optimizer/v1/unknown";
        public const int MaxKept = 500;

        private static readonly object Sync = new object();
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public class Entry
        {
            public string Path { get; set; }
            public string Kind { get; set; }
            public DateTime SeenUtc { get; set; }
        }

        public class Store
        {
            public List<Entry> Pending { get; set; } = new List<Entry>();
            public List<string> SentHashes { get; set; } = new List<string>();
        }

        public static string StoreFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.APP_DATA_FOLDER, "unknown-items.json"); }
        }

        public static void Note(List<UnknownSeen> seen)
        {
            if (seen == null) return;
            lock (Sync)
            {
                var store = Load();
                foreach (var s in seen.Where(s => !string.IsNullOrEmpty(s?.Path) && !Vouched(s.Trust)))
                {
                    if (store.Pending.Any(p => string.Equals(p.Path, s.Path, StringComparison.OrdinalIgnoreCase))) continue;
                    store.Pending.Add(new Entry { Path = s.Path, Kind = s.Kind, SeenUtc = DateTime.UtcNow });
                }
                if (store.Pending.Count > MaxKept) store.Pending.RemoveRange(0, store.Pending.Count - MaxKept);
                Save(store);
            }
        }

        /// <summary>The pending programs that would be sent now: still there, still unknown and not sent before.</summary>
        public static List<Entry> Due()
        {
            Store store;
            lock (Sync) store = Load();
            var due = new List<Entry>();
            foreach (var e in store.Pending)
            {
                if (!File.Exists(e.Path) || Vouched(TrustRatingService.GetTrustRating(e.Path))) continue;
                string hash;
                try { hash = FileSubmissionService.Sha256Of(e.Path); }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                if (!store.SentHashes.Contains(hash)) due.Add(e);
            }
            return due;
        }

        public static void SendDue()
        {
            if (!FeatureFlags.IsOn("filesubmission") || !new FileSubmissionService().SubmitUnknownFiles)
                return;
            var due = Due();
            if (due.Count == 0)
            {
                lock (Sync) { var s = Load(); s.Pending.Clear(); Save(s); }
                return;
            }
            var items = due.Select(e => new
            {
                sha256 = FileSubmissionService.Sha256Of(e.Path),
                name = Path.GetFileName(e.Path),
                size = new FileInfo(e.Path).Length,
                kind = e.Kind
            }).ToList();
            var body = JsonConvert.SerializeObject(new { app_version = Constants.AppVersion, items });
            var response = Http.PostAsync(UpdateServer.ApiBase.TrimEnd('/') + SendPath, new StringContent(body, Encoding.UTF8, "application/json")).Result;
            if (!response.IsSuccessStatusCode) return;
            lock (Sync)
            {
                var store = Load();
                store.SentHashes.AddRange(items.Select(i => i.sha256));
                store.Pending.Clear();
                Save(store);
            }
        }

        private static bool Vouched(TrustResult t)
        {
            return t != null && (t.Level == TrustLevel.Signed || t.Level == TrustLevel.Known || t.Level == TrustLevel.Safe || t.Level == TrustLevel.Dangerous);
        }

        private static Store Load()
        {
            try
            {
                if (File.Exists(StoreFile))
                    return JsonConvert.DeserializeObject<Store>(File.ReadAllText(StoreFile)) ?? new Store();
            }
            catch (JsonException) { }
            catch (IOException) { }
            return new Store();
        }

        private static void Save(Store store)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StoreFile));
                File.WriteAllText(StoreFile, JsonConvert.SerializeObject(store, Formatting.Indented));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
