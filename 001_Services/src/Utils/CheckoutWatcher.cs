/*
 * Runs in the service: watches the checkouts that popups opened (handed over through the admin
 * channel or the CheckoutHandoff queue) and asks the licence server on each Tick whether one was
 * paid. A paid checkout's code is recorded for the app (ReadPaid) and the app is woken to
 * activate it. A checkout is watched for two hours at most.
 */
using Newtonsoft.Json;
using Services.Definitions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Services.Utils
{
    public class CheckoutWatcher
    {
        public static readonly TimeSpan WatchFor = TimeSpan.FromHours(2);

        public class Paid
        {
            public string Code { get; set; }
            public string Source { get; set; }
            public DateTime PaidUtc { get; set; }
        }

        private class Watched
        {
            public string Source;
            public string Token;
            public DateTime UntilUtc;
        }

        private readonly object _gate = new object();
        private readonly List<Watched> _watched = new List<Watched>();

        /// <summary>Where the paid checkout is recorded (ProgramData\DraleRel\checkout-paid.json).</summary>
        public static string PaidFile { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Constants.APP_DATA_FOLDER, "checkout-paid.json");

        public Action<string> Log { get; set; }
        /// <summary>Opens the app in the signed-in user's session.</summary>
        public Action WakeApp { get; set; }
        public ActivationLookup Lookup { get; set; } = new ActivationLookup();
        public Func<string> MachineId { get; set; } = () => new SubscriptionUtils().MachineIdForLicenseServer();

        public int Count { get { lock (_gate) return _watched.Count; } }

        /// <summary>Starts (or extends) watching a checkout token.</summary>
        public void Add(string source, string token)
        {
            if (string.IsNullOrEmpty(token)) return;
            lock (_gate)
            {
                _watched.RemoveAll(w => w.Token == token);
                _watched.Add(new Watched { Source = source, Token = token, UntilUtc = DateTime.UtcNow + WatchFor });
            }
            Log?.Invoke("[Checkout] watching " + (source ?? "?"));
        }

        /// <summary>One round: pick up queued checkouts, drop expired ones, ask about the rest.</summary>
        public void Tick()
        {
            foreach (var p in CheckoutHandoff.TakeQueued())
                if (DateTime.UtcNow - p.QueuedUtc < WatchFor) Add(p.Source, p.Token);

            List<Watched> now;
            lock (_gate)
            {
                _watched.RemoveAll(w => w.UntilUtc < DateTime.UtcNow);
                now = _watched.ToList();
            }
            if (now.Count == 0) return;
            string mid = MachineId();
            foreach (var w in now)
            {
                var answer = Lookup.ByCheckoutToken(w.Token, mid);
                if (!answer.HasCode) continue;
                lock (_gate) _watched.Remove(w);
                WritePaid(new Paid { Code = answer.Code, Source = w.Source, PaidUtc = DateTime.UtcNow });
                Log?.Invoke("[Checkout] paid (" + w.Source + "): waking the app");
                WakeApp?.Invoke();
            }
        }

        private static void WritePaid(Paid paid)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PaidFile));
            File.WriteAllText(PaidFile, JsonConvert.SerializeObject(paid));
        }

        /// <summary>The last paid checkout recorded, or null.</summary>
        public static Paid ReadPaid()
        {
            if (!File.Exists(PaidFile)) return null;
            var paid = JsonConvert.DeserializeObject<Paid>(File.ReadAllText(PaidFile));
            return string.IsNullOrEmpty(paid?.Code) ? null : paid;
        }
    }
}
