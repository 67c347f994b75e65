/*
 * Hands a checkout that a popup opens to the service: the link gets a fresh checkout token, and
 * the (source, token) pair is queued in the shared data folder, where the service's
 * CheckoutWatcher picks it up and asks the licence server whether it was paid.
 */
using Newtonsoft.Json;
using Services.Definitions;
using System;
using System.Collections.Generic;
using System.IO;

namespace Services.Utils
{
    public static class CheckoutHandoff
    {
        private static readonly object Gate = new object();

        public class Pending
        {
            public string Source { get; set; }
            public string Token { get; set; }
            public DateTime QueuedUtc { get; set; }
        }

        /// <summary>The queue file the service reads (ProgramData\DraleRel\checkouts.json).</summary>
        public static string QueueFile { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Constants.APP_DATA_FOLDER, "checkouts.json");

        /// <summary>The link with its checkout token; the token is queued for the service. A failure to queue keeps the link.</summary>
        public static string Prepare(string url, string source)
        {
            if (string.IsNullOrEmpty(url)) return url;
            var token = ActivationLookup.NewCheckoutToken();
            try { Queue(source, token); }
            catch (Exception) { }
            return AppLink.AddParam(url, "checkout", token);
        }

        public static void Queue(string source, string token)
        {
            lock (Gate)
            {
                var list = ReadQueue();
                list.Add(new Pending { Source = source, Token = token, QueuedUtc = DateTime.UtcNow });
                Directory.CreateDirectory(Path.GetDirectoryName(QueueFile));
                File.WriteAllText(QueueFile, JsonConvert.SerializeObject(list));
            }
        }

        /// <summary>Everything queued so far, emptying the queue.</summary>
        public static List<Pending> TakeQueued()
        {
            lock (Gate)
            {
                var list = ReadQueue();
                if (list.Count > 0) File.Delete(QueueFile);
                return list;
            }
        }

        private static List<Pending> ReadQueue()
        {
            try
            {
                if (File.Exists(QueueFile))
                    return JsonConvert.DeserializeObject<List<Pending>>(File.ReadAllText(QueueFile)) ?? new List<Pending>();
            }
            catch (Exception) { }
            return new List<Pending>();
        }
    }
}
