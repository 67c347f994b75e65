/*
 * Asks the licence server which computers a subscription is activated on, and removes one of them.
 * The server answers JSON: {"result": "ok" | "try_later" | "not_found" | ..., "email", "total",
 * "computers": [{"name", "mid", "activated", "last_seen", "remove_id"}]}.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Services.Definitions;
using Services.Localization;

namespace Services.Utils
{
    public class ServerComputerList
    {
        public const string Script = "computers.php";
        public const string TryLater = "try_later";

        /// <summary>Where failures are written; settable by the screen that owns the list.</summary>
        public Action<string> Log { get; set; }

        /// <summary>The list for the code, marking this machine; null when no server answered.</summary>
        public ComputersAnswer Read(string code, string machineId)
        {
            var json = Ask("list", code, machineId, null);
            return json == null ? null : Parse(json, machineId);
        }

        /// <summary>The list for the code as this PC sees it.</summary>
        public ComputersAnswer Fetch(string code)
        {
            return Read(code, new SubscriptionUtils().MachineIdForLicenseServer());
        }

        /// <summary>Asks the server to take one computer off the subscription.</summary>
        public RemoveAnswer Remove(string code, object machineId, object removeId)
        {
            var json = Ask("remove", code, machineId?.ToString(), removeId?.ToString());
            if (json == null)
                return RemoveAnswer.Failed;
            string result;
            try { result = ((string)JObject.Parse(json)["result"] ?? "").ToLowerInvariant(); }
            catch (Exception) { return RemoveAnswer.Problem; }
            switch (result)
            {
                case "ok":
                case "removed": return RemoveAnswer.Removed;
                case "not_found": return RemoveAnswer.NotFound;
                case "forbidden": return RemoveAnswer.Forbidden;
                case "unknown_code": return RemoveAnswer.UnknownCode;
                case "server_busy":
                case TryLater: return RemoveAnswer.Busy;
                default: return RemoveAnswer.Problem;
            }
        }

        /// <summary>
        /// "Activated on 2 of 3 computers." from a good answer; otherwise null, with the reason why no
        /// line can be shown.
        /// </summary>
        public static string ComputersLine(ComputersAnswer answer, ref string reason)
        {
            if (answer == null) { reason = "no answer"; return null; }
            if (!answer.Ok) { reason = "server said " + (answer.Result ?? "nothing"); return null; }
            if (!answer.Total.HasValue || answer.Total.Value <= 0) { reason = "no seat count"; return null; }
            return Loc.F("Options.Subscription.ActivatedOn", Loc.N(answer.Computers.Count), Loc.N(answer.Total.Value));
        }

        public static bool IsTryLater(ComputersAnswer answer)
        {
            return answer != null && string.Equals(answer.Result, TryLater, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Reads the server's JSON; this machine's row first.</summary>
        public static ComputersAnswer Parse(string json, string machineId)
        {
            var o = JObject.Parse(json);
            var result = ((string)o["result"] ?? "").ToLowerInvariant();
            var answer = new ComputersAnswer
            {
                Result = result,
                Ok = result == "ok",
                Email = (string)o["email"],
                Total = (int?)o["total"]
            };
            var rows = o["computers"] as JArray ?? new JArray();
            foreach (var c in rows.OfType<JObject>())
            {
                var mid = (string)c["mid"] ?? "";
                answer.Computers.Add(new SubscriptionComputer
                {
                    Name = (string)c["name"],
                    IsThisPc = machineId != null && string.Equals(mid, machineId, StringComparison.OrdinalIgnoreCase),
                    MachineIdShort = mid.Length > 8 ? mid.Substring(0, 8) : mid,
                    ActivatedUtc = Utc(c["activated"]),
                    LastSeenUtc = Utc(c["last_seen"]),
                    RemoveId = (string)c["remove_id"]
                });
            }
            answer.Computers = answer.Computers.OrderByDescending(c => c.IsThisPc).ToList();
            return answer;
        }

        private static DateTime? Utc(JToken token)
        {
            DateTime when;
            var text = (string)token;
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out when)
                ? DateTime.SpecifyKind(when, DateTimeKind.Utc) : (DateTime?)null;
        }

        // Posts to each registration server in turn; null when none answered.
        private string Ask(string action, string code, string machineId, string removeId)
        {
            string body = "action=" + action + "&code=" + Uri.EscapeDataString((code ?? "").Trim())
                          + "&mid=" + Uri.EscapeDataString(machineId ?? "")
                          + (removeId != null ? "&remove=" + Uri.EscapeDataString(removeId) : "");
            foreach (var baseUrl in Constants.REG_BASE_URLs)
            {
                try
                {
                    return SubscriptionUtils.Post(baseUrl + Script, body);
                }
                catch (Exception e) when (e is WebException || e is IOException)
                {
                    Log?.Invoke("[Subscription] " + baseUrl + Script + " (" + action + "): " + e.Message);
                }
            }
            return null;
        }
    }
}
