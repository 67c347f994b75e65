/*
 * Anonymous usage counts (scans started and finished, cleans, checkouts opened, notes shown) sent as
 * analytics events, only while the user's usage-statistics setting is on. Sending runs in the
 * background and a failure is ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Services.Definitions;
using Services.Settings;

namespace Services.Utils
{
    public static class UsageStats
    {
        public const string EnabledValue = "IsUsageStatsEnabled";
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        public static bool Enabled => ProductKey.ToBool(ProductKey.Read(EnabledValue), true);

        public static void SetEnabled(bool on)
        {
            ProductKey.Write(EnabledValue, ProductKey.FromBool(on));
        }

        public static void ScanStarted(bool repeat)
        {
            Send("scan_started", new Dictionary<string, object> { { "repeat", repeat ? 1 : 0 } });
        }

        public static void ScanFinished(string type, long junkBytes, long cookies, long threats, long programs)
        {
            Send("scan_finished", new Dictionary<string, object>
            {
                { "scan_type", ToId(type ?? "unknown") }, { "junk_mb", junkBytes / (1024 * 1024) },
                { "cookies", cookies }, { "threats", threats }, { "programs", programs }
            });
        }

        public static void ScanNotChecked(string category, string reason)
        {
            Send("scan_not_checked", new Dictionary<string, object> { { "category", ToId(category ?? "") }, { "reason", ToId(reason ?? "") } });
        }

        public static void CleanClicked()
        {
            Send("clean_clicked", new Dictionary<string, object>());
        }

        public static void CheckoutOpened(string offer, string place, string kind)
        {
            Send("checkout_opened", new Dictionary<string, object> { { "offer", ToId(offer ?? "") }, { "place", ToId(place ?? "") }, { "kind", ToId(kind ?? "") } });
        }

        public static void ScanCompleteNoteShown(bool carlsNote, bool firstScanOffer)
        {
            Send("scan_complete_note", new Dictionary<string, object> { { "note", carlsNote ? 1 : 0 }, { "first_scan_offer", firstScanOffer ? 1 : 0 } });
        }

        /// <summary>A name as an analytics id: lower case letters, digits and underscores, at most 40 long.</summary>
        public static string ToId(string name)
        {
            var id = new string((name ?? "").Trim().ToLowerInvariant().Select(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') ? c : '_').ToArray());
            return id.Length > 40 ? id.Substring(0, 40) : id;
        }

        private static void Send(string name, Dictionary<string, object> parameters)
        {
            if (!Enabled)
                return;
            parameters["app_version"] = Constants.AppVersion;
            var body = JsonConvert.SerializeObject(new
            {
                client_id = AppCounting.LinkInstallId(),
                events = new[] { new { name, @params = parameters } }
            });
            var url = ServerSetting.At(Constants.GA4_BASE_URL) + "?measurement_id=" + Uri.EscapeDataString(Constants.GA4_MEASUREMENT_ID) + "&api_secret=" + Uri.EscapeDataString(Constants.GA4_API_SECRET);
            Task.Run(() => Http.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json"))).Forget("usage stats");
        }
    }
}
