/* The licence check. The registration server (Constants.REG_BASE_URLs + AUTH_SCRIPT) is asked
   about this PC's activation code; only its answer makes a copy licensed (RegisteredPaid). The
   code, its expiry date and the seat and failure marks are kept under the product's registry key;
   the answer itself is kept in memory only, for this process. Without a code, or when no server
   answers, the copy is Free. */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;
using Services.Definitions;
using Services.Models;
using Services.Settings;

namespace Services
{
    public class SubscriptionUtils
    {
        public const string ActivationCodeValue = "ActivationCode";
        public const string SerialExpiryDateValue = "SerialExpiryDate";
        public const string SeatsFullSinceValue = "SeatsFullSince";
        public const string LicenseCheckFailingSinceValue = "LicenseCheckFailingSince";

        // Days of failing checks after which a Pro copy shows its licence as unverified.
        public const int FailingLongDays = 14;

        private const int RequestTimeoutMs = 15000;

        private static readonly object Sync = new object();
        private static string _lastCode;
        private static RegistrationResponseTypes? _lastStatus;

        public bool LastAnswerServerBusy { get; private set; }

        public bool LastReleaseServerBusy { get; private set; }

        /* What one question to the registration server gave. */
        public class OnlineCheckResult
        {
            public string Code { get; set; }
            public bool Reached { get; set; }
            public bool ServerBusy { get; set; }
            public RegistrationResponseTypes Status { get; set; }
            public long ExpiryTicks { get; set; }
            public bool SeatsFull { get; set; }

            public override string ToString() { return Status.ToString(); }
        }

        /// <summary>
        /// The registration state of this PC for the given code, or the stored code when it is
        /// empty. Online asks the server; otherwise the answer already got in this process is used
        /// and the server is asked only when there is none yet.
        /// </summary>
        public RegistrationResponseTypes getRegistrationStatus(string activationCode = "", bool checkOnline = true)
        {
            string code = String.IsNullOrWhiteSpace(activationCode) ? getActivationCode() : activationCode.Trim();
            if (String.IsNullOrWhiteSpace(code))
            {
                // Known as Free from the first check, so a later activation the server confirms is a change.
                Utils.LicenseState.Report(false);
                return RegistrationResponseTypes.NotRegistered;
            }
            if (!checkOnline)
            {
                lock (Sync)
                {
                    if (_lastStatus.HasValue && _lastCode == code)
                        return _lastStatus.Value;
                }
            }
            var result = DoOnlineCheck(code);
            ApplyBackgroundOnlineCheckResult(result);
            return result.Status;
        }

        /// <summary>Asks the registration server about the stored code; records nothing.</summary>
        public OnlineCheckResult DoOnlineCheck()
        {
            return DoOnlineCheck(getActivationCode());
        }

        private OnlineCheckResult DoOnlineCheck(string code)
        {
            var result = new OnlineCheckResult { Code = code, Status = RegistrationResponseTypes.NotRegistered };
            if (String.IsNullOrWhiteSpace(code))
                return result;
            string answer = AskRegistrationServer("check", code);
            ReadAnswer(answer, result);
            LastAnswerServerBusy = result.ServerBusy;
            return result;
        }

        /// <summary>
        /// Records an answer: it becomes this process's status for its code and is reported to
        /// LicenseState (Pro or Free); an expiry date and a full-seats answer are stored; a check
        /// that reached no server starts (or keeps) the failing mark, one that did clears it.
        /// </summary>
        public void ApplyBackgroundOnlineCheckResult(OnlineCheckResult result)
        {
            if (result == null)
                return;
            lock (Sync)
            {
                _lastCode = result.Code;
                _lastStatus = result.Status;
            }
            Utils.LicenseState.Report(result.Status == RegistrationResponseTypes.RegisteredPaid);
            if (String.IsNullOrWhiteSpace(result.Code))
                return;
            if (!result.Reached || result.ServerBusy)
            {
                if (ReadValue(LicenseCheckFailingSinceValue) == null)
                    WriteValue(LicenseCheckFailingSinceValue, DateTime.UtcNow.Ticks.ToString());
                return;
            }
            DeleteValue(LicenseCheckFailingSinceValue);
            if (result.ExpiryTicks > 0)
                WriteValue(SerialExpiryDateValue, result.ExpiryTicks.ToString());
            if (result.SeatsFull)
            {
                if (ReadValue(SeatsFullSinceValue) == null)
                    WriteValue(SeatsFullSinceValue, DateTime.Now.Ticks.ToString());
            }
            else
                DeleteValue(SeatsFullSinceValue);
        }

        /// <summary>
        /// Activates this PC with the code. The code is stored only when the server knows it.
        /// Returns the message shown to the user.
        /// </summary>
        public string doRegistration(string activationCode)
        {
            string code = (activationCode ?? "").Trim();
            var result = new OnlineCheckResult { Code = code, Status = RegistrationResponseTypes.NotRegistered };
            if (code.Length == 0)
                return "Please enter your activation code.";
            ReadAnswer(AskRegistrationServer("register", code), result);
            LastAnswerServerBusy = result.ServerBusy;
            if (result.Reached && !result.ServerBusy && (result.Status != RegistrationResponseTypes.NotRegistered || result.SeatsFull))
                WriteValue(ActivationCodeValue, code);
            ApplyBackgroundOnlineCheckResult(result);
            if (!result.Reached)
                return "The registration server could not be reached. Please check your Internet connection and try again.";
            if (result.ServerBusy)
                return "The registration server is busy. Please try again in a few minutes.";
            if (result.SeatsFull)
                return "This activation code is already in use on all of its computers.";
            switch (result.Status)
            {
                case RegistrationResponseTypes.RegisteredPaid:
                    return "Thank you! " + Constants.FennoLinAppName + " is now activated.";
                case RegistrationResponseTypes.Expired:
                    return "This activation code has expired. " + Constants.FennoLinGotToWebsiteForKey;
                default:
                    return "This activation code is not valid. " + Constants.FennoLinGotToWebsiteForKey;
            }
        }

        /// <summary>Activates this PC again with the stored code (after Pro ended here).</summary>
        public RegistrationResponseTypes ReactivateThisPc()
        {
            string code = getActivationCode();
            var result = new OnlineCheckResult { Code = code, Status = RegistrationResponseTypes.NotRegistered };
            if (!String.IsNullOrWhiteSpace(code))
                ReadAnswer(AskRegistrationServer("register", code), result);
            LastAnswerServerBusy = result.ServerBusy;
            ApplyBackgroundOnlineCheckResult(result);
            return result.Status;
        }

        /// <summary>
        /// Frees this PC's seat on the server. Throws when the server did not confirm it, so the
        /// caller keeps the licence here.
        /// </summary>
        public void ReleaseThisPc(out string serverAnswer)
        {
            string code = getActivationCode();
            if (String.IsNullOrWhiteSpace(code))
                throw new InvalidOperationException("No activation code is stored on this PC.");
            serverAnswer = AskRegistrationServer("release", code);
            var result = new OnlineCheckResult { Code = code };
            ReadAnswer(serverAnswer, result);
            LastReleaseServerBusy = result.ServerBusy;
            if (!result.Reached)
                throw new WebException("The registration server could not be reached.");
            if (!IsAnswer(serverAnswer, "OK", "RELEASED"))
                throw new InvalidOperationException("The registration server did not release this PC: " + serverAnswer);
        }

        /// <summary>Makes this PC a Free copy: the stored subscription data goes.</summary>
        public void RemoveSubscriptionInfromation(bool keepActivationCode)
        {
            if (!keepActivationCode)
                DeleteValue(ActivationCodeValue);
            DeleteValue(SerialExpiryDateValue);
            DeleteValue(SeatsFullSinceValue);
            DeleteValue(LicenseCheckFailingSinceValue);
            lock (Sync)
            {
                _lastCode = null;
                _lastStatus = null;
            }
            Utils.LicenseState.Report(false);
        }

        public string getActivationCode()
        {
            return ReadValue(ActivationCodeValue);
        }

        /// <summary>The stored date under the given value name, as DateTime ticks; 0 when none.</summary>
        public long getExpirationDate(string valueName)
        {
            return ProductKey.ToLong(ReadValue(valueName), 0);
        }

        public int GetSerialExpirationDaysLeftOffiline()
        {
            long ticks = getExpirationDate(SerialExpiryDateValue);
            if (ticks <= 0 || ticks > DateTime.MaxValue.Ticks)
                return 0;
            return Math.Max(0, (new DateTime(ticks).Date - DateTime.Today).Days);
        }

        public DateTime? GetSeatsFullSince()
        {
            long ticks = getExpirationDate(SeatsFullSinceValue);
            if (ticks <= 0 || ticks > DateTime.MaxValue.Ticks)
                return null;
            return new DateTime(ticks);
        }

        /// <summary>True when the licence checks have reached no server for FailingLongDays.</summary>
        public bool LicenseCheckFailingLong()
        {
            long ticks = getExpirationDate(LicenseCheckFailingSinceValue);
            if (ticks <= 0 || ticks > DateTime.MaxValue.Ticks)
                return false;
            return DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc) > TimeSpan.FromDays(FailingLongDays);
        }

        /// <summary>A copy that is not licensed but holds a code may belong to a paying user.</summary>
        public bool MayBePaidUser()
        {
            return !String.IsNullOrWhiteSpace(getActivationCode());
        }

        /// <summary>Sale offers stop once a stored licence has passed its expiry date.</summary>
        public bool SuppressSaleOffers()
        {
            if (String.IsNullOrWhiteSpace(getActivationCode()))
                return false;
            long ticks = getExpirationDate(SerialExpiryDateValue);
            return ticks > 0 && ticks <= DateTime.MaxValue.Ticks && new DateTime(ticks) < DateTime.Now;
        }

        /// <summary>The subscription card for a code, from the subscription server.</summary>
        public SubscriptionDetails getSubscriptionInformationDetails(string activationCode)
        {
            WebException last = null;
            foreach (var url in Constants.SUBSCRIPTION_BASE_POST_URLs)
            {
                try
                {
                    string body = "code=" + Uri.EscapeDataString(activationCode ?? "") + "&mid=" + Uri.EscapeDataString(MachineIdForLicenseServer());
                    return JsonConvert.DeserializeObject<SubscriptionDetails>(Post(url, body));
                }
                catch (WebException e) { last = e; }
            }
            throw last ?? new WebException("No subscription server is configured.");
        }

        /// <summary>This machine's id as the licence server knows it: a hash of the Windows machine id.</summary>
        public string MachineIdForLicenseServer()
        {
            string id = null;
            try
            {
                using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    id = key?.GetValue("MachineGuid") as string;
            }
            catch (Exception) { }
            if (String.IsNullOrEmpty(id))
                id = Environment.MachineName;
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(id.ToLowerInvariant()));
                return BitConverter.ToString(hash, 0, 16).Replace("-", "").ToLowerInvariant();
            }
        }

        public string Base64Encode(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? ""));
        }

        // Asks each registration server in turn; null when none answered.
        private string AskRegistrationServer(string action, string code)
        {
            string query = Constants.AUTH_SCRIPT + "?action=" + action
                           + "&code=" + Uri.EscapeDataString(code)
                           + "&mid=" + Uri.EscapeDataString(MachineIdForLicenseServer())
                           + "&ver=" + Uri.EscapeDataString(Constants.AppVersion);
            foreach (var baseUrl in Constants.REG_BASE_URLs)
            {
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(baseUrl + query);
                    request.Timeout = RequestTimeoutMs;
                    request.ReadWriteTimeout = RequestTimeoutMs;
                    using (var response = request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                        return reader.ReadToEnd();
                }
                catch (WebException) { }
                catch (IOException) { }
            }
            return null;
        }

        internal static string Post(string url, string body)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.Timeout = RequestTimeoutMs;
            var bytes = Encoding.UTF8.GetBytes(body);
            using (var stream = request.GetRequestStream())
                stream.Write(bytes, 0, bytes.Length);
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        // The server answers one line: a state word, then optionally "|" and the expiry date
        // (yyyy-MM-dd). No answer from any server leaves a held code RegisteredServerError.
        private static void ReadAnswer(string answer, OnlineCheckResult result)
        {
            result.Reached = answer != null;
            if (answer == null)
            {
                result.Status = RegistrationResponseTypes.RegisteredServerError;
                return;
            }
            var parts = answer.Trim().Split('|');
            string word = parts[0].Trim().ToUpperInvariant();
            DateTime expiry;
            if (parts.Length > 1 && DateTime.TryParseExact(parts[1].Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out expiry))
                result.ExpiryTicks = expiry.Ticks;
            switch (word)
            {
                case "OK":
                case "VALID":
                    result.Status = RegistrationResponseTypes.RegisteredPaid;
                    break;
                case "TRIAL":
                    result.Status = RegistrationResponseTypes.Trial;
                    break;
                case "EXPIRED":
                    result.Status = RegistrationResponseTypes.Expired;
                    break;
                case "BUSY":
                    result.ServerBusy = true;
                    result.Status = RegistrationResponseTypes.RegisteredServerError;
                    break;
                case "SEATS_FULL":
                    result.SeatsFull = true;
                    result.Status = RegistrationResponseTypes.NotRegistered;
                    break;
                default:
                    result.Status = RegistrationResponseTypes.NotRegistered;
                    break;
            }
        }

        private static bool IsAnswer(string answer, params string[] words)
        {
            string word = (answer ?? "").Trim().Split('|')[0].Trim().ToUpperInvariant();
            return Array.IndexOf(words, word) >= 0;
        }

        private static string ReadValue(string name) { return ProductKey.Read(name); }

        private static void WriteValue(string name, string value) { ProductKey.Write(name, value); }

        private static void DeleteValue(string name) { ProductKey.Delete(name); }
    }
}
