/*
 * Reports a detection the user thinks is not spyware to the lab, with an optional comment and
 * email. A detection this PC already reported is not sent again; a report that cannot be sent is
 * queued in false-positives.json and sent again by RetryQueued.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Services.AppUpdate;
using Services.Definitions;
using Services.Localization;

namespace Services.Reputation
{
    public class FalsePositiveReporter
    {
        public const string ReportPath = "/optimizer/v1/false-positive";

        private readonly object _sync = new object();

        public class FpReport
        {
            public string Name { get; set; }
            public string Path { get; set; }
            public string Md5 { get; set; }
            public string Sha256 { get; set; }
            public string Source { get; set; }
            public bool SuspiciousNew { get; set; }
            public string Comment { get; set; }
            public string Email { get; set; }
            public string AppVersion { get; set; }
        }

        public class Store
        {
            public List<string> Reported { get; set; } = new List<string>();
            public List<FpReport> Queued { get; set; } = new List<FpReport>();
        }

        public FalsePositiveReporter() : this(null)
        {
        }

        public FalsePositiveReporter(string storeFile)
        {
            StoreFile = storeFile ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.APP_DATA_FOLDER, "false-positives.json");
        }

        public string StoreFile { get; }

        /// <summary>The email is optional; a given one must look like an address.</summary>
        public static bool EmailOk(string email)
        {
            return string.IsNullOrWhiteSpace(email) || Regex.IsMatch(email.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        public static string MessageFor(FpResult result)
        {
            switch (result)
            {
                case FpResult.Sent: return Loc.T("Engine.FalsePositive.Result.Sent");
                case FpResult.AlreadyKnown: return Loc.T("Engine.FalsePositive.Result.AlreadyKnown");
                case FpResult.Ignored: return Loc.T("Engine.FalsePositive.Result.Ignored");
                default: return Loc.T("Engine.FalsePositive.Result.CouldNotSend");
            }
        }

        public FpResult Report(DetectionRef d, string comment, string email)
        {
            var key = KeyOf(d);
            if (key == null) return FpResult.Ignored;
            lock (_sync)
                if (Load().Reported.Contains(key, StringComparer.OrdinalIgnoreCase)) return FpResult.AlreadyKnown;
            var report = new FpReport
            {
                Name = d.Name, Path = d.Path, Md5 = d.Md5, Sha256 = d.Sha256, Source = d.Source, SuspiciousNew = d.SuspiciousNew,
                Comment = string.IsNullOrWhiteSpace(comment) ? null : comment.Trim(),
                Email = string.IsNullOrWhiteSpace(email) ? null : email.Trim(),
                AppVersion = Constants.AppVersion
            };
            var result = Send(report);
            lock (_sync)
            {
                var store = Load();
                if (result == null) store.Queued.Add(report);
                else store.Reported.Add(key);
                Save(store);
            }
            return result ?? FpResult.CouldNotSend;
        }

        /// <summary>Drops what this PC kept about a detection (its reported mark and any queued report), so it can be reported again.</summary>
        public void Forget(DetectionRef d)
        {
            var key = KeyOf(d);
            if (key == null) return;
            lock (_sync)
            {
                var store = Load();
                store.Reported.RemoveAll(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
                store.Queued.RemoveAll(q => KeyOf(q) == key);
                Save(store);
            }
        }

        /// <summary>Sends the queued reports again; those that go through leave the queue.</summary>
        public void RetryQueued()
        {
            List<FpReport> queued;
            lock (_sync) queued = Load().Queued.ToList();
            foreach (var r in queued)
            {
                if (Send(r) == null) continue;
                lock (_sync)
                {
                    var store = Load();
                    store.Queued.RemoveAll(q => KeyOf(q) == KeyOf(r) && q.Comment == r.Comment);
                    store.Reported.Add(KeyOf(r));
                    Save(store);
                }
            }
        }

        /// <summary>The lab's answer ("known" or "received"), or null when it could not be reached.</summary>
        protected virtual FpResult? Send(FpReport report)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(UpdateServer.ApiBase.TrimEnd('/') + ReportPath);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Timeout = 15000;
                var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(report));
                using (var s = request.GetRequestStream()) s.Write(body, 0, body.Length);
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var answer = reader.ReadToEnd();
                    return answer.IndexOf("\"known\"", StringComparison.OrdinalIgnoreCase) >= 0 ? FpResult.AlreadyKnown : FpResult.Sent;
                }
            }
            catch (WebException) { return null; }
            catch (IOException) { return null; }
        }

        private static string KeyOf(DetectionRef d)
        {
            return d == null ? null : KeyOf(new FpReport { Name = d.Name, Path = d.Path, Sha256 = d.Sha256, Md5 = d.Md5 });
        }

        private static string KeyOf(FpReport r)
        {
            if (!string.IsNullOrEmpty(r.Sha256)) return "sha256:" + r.Sha256;
            if (!string.IsNullOrEmpty(r.Md5)) return "md5:" + r.Md5;
            if (string.IsNullOrEmpty(r.Name) && string.IsNullOrEmpty(r.Path)) return null;
            return "name:" + r.Name + "|" + r.Path;
        }

        private Store Load()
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

        private void Save(Store store)
        {
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(StoreFile));
                File.WriteAllText(StoreFile, JsonConvert.SerializeObject(store, Formatting.Indented));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
