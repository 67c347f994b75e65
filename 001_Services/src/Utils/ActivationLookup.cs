/*
 * Asks the licence server for the activation code that belongs to a purchase: by the checkout
 * token a buy link carried, or by the account's e-mail and PIN; and asks it to e-mail a buyer
 * their code. Also the local checks of what the user typed. The server's answer is one line: a
 * result word, then "|" and the code when there is one.
 */
using Services.Definitions;
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Services.Utils
{
    public class ActivationLookup
    {
        public enum EmailCodeResult
        {
            Sent,
            Busy,
            Failed
        }

        public const string LookupScript = "lookup.php";
        private static readonly Regex EmailShape = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s.]{2,}$", RegexOptions.Compiled);

        public static bool LooksLikeEmail(string text)
        {
            return !string.IsNullOrWhiteSpace(text) && EmailShape.IsMatch(text.Trim());
        }

        /// <summary>An address the server can be asked about: the shape of one, at most 254 characters.</summary>
        public static bool EmailOk(string text)
        {
            return LooksLikeEmail(text) && text.Trim().Length <= 254;
        }

        /// <summary>The account PIN is 4 to 8 digits.</summary>
        public static bool PinOk(string pin)
        {
            return pin != null && Regex.IsMatch(pin, @"^\d{4,8}$");
        }

        /// <summary>A random token (32 hex characters) that ties a checkout to this install.</summary>
        public static string NewCheckoutToken()
        {
            var bytes = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        public LookupAnswer ByCheckoutToken(string token, object machineId)
        {
            if (string.IsNullOrEmpty(token)) return new LookupAnswer { Result = "not_paid" };
            return Parse(Ask("action=checkout&token=" + Uri.EscapeDataString(token)
                             + "&mid=" + Uri.EscapeDataString(machineId?.ToString() ?? "")));
        }

        public LookupAnswer ByEmailPin(string email, string pin, object machineId, string computerName)
        {
            return Parse(Ask("action=emailpin&email=" + Uri.EscapeDataString(email ?? "")
                             + "&pin=" + Uri.EscapeDataString(pin ?? "")
                             + "&mid=" + Uri.EscapeDataString(machineId?.ToString() ?? "")
                             + "&pc=" + Uri.EscapeDataString(computerName ?? "")));
        }

        public EmailCodeResult EmailMyCode(string email)
        {
            var answer = Ask("action=emailcode&email=" + Uri.EscapeDataString(email ?? ""));
            var word = Word(answer);
            if (word == "sent" || word == "ok") return EmailCodeResult.Sent;
            if (answer == null || word == "server_busy" || word == "try_later") return EmailCodeResult.Busy;
            return EmailCodeResult.Failed;
        }

        /// <summary>"OK|CODE" gives the code; any other line gives its word; no answer gives Offline.</summary>
        public static LookupAnswer Parse(string answer)
        {
            if (answer == null) return LookupAnswer.Offline;
            var parts = answer.Trim().Split('|');
            var word = Word(answer);
            var result = new LookupAnswer { Result = word };
            if (word == "ok" && parts.Length > 1 && !string.IsNullOrWhiteSpace(parts[1]))
                result.Code = parts[1].Trim();
            return result;
        }

        private static string Word(string answer)
        {
            return answer == null ? null : answer.Trim().Split('|')[0].Trim().ToLowerInvariant();
        }

        /// <summary>Posts the form to each registration server in turn; null when none answered.</summary>
        protected virtual string Ask(string form)
        {
            foreach (var baseUrl in Constants.REG_BASE_URLs)
            {
                try
                {
                    return SubscriptionUtils.Post(baseUrl + LookupScript, form);
                }
                catch (WebException) { }
                catch (IOException) { }
            }
            return null;
        }
    }
}
