/*
 * The form that sends a system report for analysis (a Pro service): the reply address (the
 * account's, or one typed in), a note, and the busy state while sending. Send posts the report,
 * with the programs' hashes, to the report endpoint and gives the reference the server returns;
 * BuildJson gives the same report without hashes, for a preview. Changed is raised on every change,
 * on the thread that made it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Services.AdvancedTools;
using Services.Definitions;
using Services.Utils;

namespace Services
{
    public class ReportSendForm
    {
        public class Result
        {
            public bool Sent { get; set; }
            /// <summary>The reference number the server gave the report.</summary>
            public string TicketId { get; set; }
            /// <summary>The server could not be reached at all.</summary>
            public bool NoConnection { get; set; }
        }

        public const int NoteMax = 1000;

        private readonly string _url;
        private string _email;
        private string _note;

        public ReportSendForm(bool isPro) : this(isPro, Constants.FENNOLIN_API + Constants.FENNOLIN_API_SYS_REPORT) { }

        public ReportSendForm(bool isPro, string url)
        {
            _url = url;
            IsPro = isPro;
            if (isPro) KnownEmail = Remembered();
        }

        public event Action Changed;

        public bool IsPro { get; private set; }
        public bool IsBusy { get; private set; }
        /// <summary>The account's address; null when there is none (and always for a Free copy).</summary>
        public string KnownEmail { get; private set; }
        public bool HasKnownEmail => KnownEmail != null;
        public bool ShowEmailField => IsPro && !HasKnownEmail;

        public string Email
        {
            get { return _email; }
            set { _email = value; Changed?.Invoke(); }
        }

        public string Note
        {
            get { return _note; }
            set { _note = value != null && value.Length > NoteMax ? value.Substring(0, NoteMax) : value; Changed?.Invoke(); }
        }

        /// <summary>The address the reply goes to: the account's, else the one typed in.</summary>
        public string ReplyTo => KnownEmail ?? _email?.Trim();

        public bool CanSend => IsPro && !IsBusy && ActivationLookup.EmailOk(ReplyTo);

        public void LicenseChanged(bool pro)
        {
            IsPro = pro;
            if (!pro) KnownEmail = null;
            Changed?.Invoke();
        }

        /// <summary>Reads the account's address again; Changed is raised when it differs.</summary>
        public void RefreshEmail()
        {
            var email = IsPro ? Remembered() : null;
            if (email == KnownEmail) return;
            KnownEmail = email;
            Changed?.Invoke();
        }

        private static string Remembered()
        {
            try
            {
                var email = AccountEmail.Last();
                return ActivationLookup.EmailOk(email) ? email.Trim() : null;
            }
            catch (Exception) { return null; }
        }

        public string BuildJson(IEnumerable<SystemItem> items)
        {
            return SpywareReport.ToJson(SpywareReport.Build(items?.ToList(), null, ReplyTo, _note, false));
        }

        /// <summary>Sends the report; null when the form cannot send now.</summary>
        public Result Send(List<SystemItem> items)
        {
            if (!CanSend) return null;
            IsBusy = true;
            Changed?.Invoke();
            try
            {
                var report = SpywareReport.Build(items, null, ReplyTo, _note, true);
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { Type = "system", Report = report }));
                var request = (HttpWebRequest)WebRequest.Create(_url);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Timeout = 30000;
                using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                string body;
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    body = reader.ReadToEnd();
                string ticket = null;
                try { ticket = (string)JObject.Parse(body)["id"]; } catch (Exception) { }
                return new Result { Sent = true, TicketId = ticket };
            }
            catch (WebException e)
            {
                return new Result { Sent = false, NoConnection = e.Response == null };
            }
            finally
            {
                IsBusy = false;
                Changed?.Invoke();
            }
        }
    }
}
