/*
 * The answer to an uploaded translation report: how it went, and the status text the report
 * page shows for it. Send posts a report as JSON to the API the other reports use.
 */
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Services.Definitions;
using Services.Utils;

namespace Services.Localization
{
    public class TranslationReport
    {
        public const string Resource = "/i18n/v1/report";

        /// <summary>Where reports are posted; DRALEREL_SERVER points it at a stand-in (through FENNOLIN_API).</summary>
        public static string Address { get; set; } = Constants.FENNOLIN_API + Resource;

        public enum Outcome { Sent, Rejected, Unreachable }

        /// <summary>
        /// Posts the report: taken gives Sent with the id the server answers, a 4xx Rejected with
        /// the server's own text, anything that did not reach it Unreachable.
        /// </summary>
        public static Answer Send(object report)
        {
            try
            {
                string id = null;
                try { id = (string)JObject.Parse(WeeklyReport.Post(Address, report, null))["id"]; }
                catch (JsonException) { }
                return new Answer(Outcome.Sent, id, null, null);
            }
            catch (WebException e) when (e.Response is HttpWebResponse r && (int)r.StatusCode >= 400 && (int)r.StatusCode < 500)
            {
                string text;
                using (var reader = new StreamReader(r.GetResponseStream())) text = reader.ReadToEnd().Trim();
                return new Answer(Outcome.Rejected, null, ((int)r.StatusCode).ToString(), text.Length > 0 ? text : null);
            }
            catch (Exception e) when (e is WebException || e is IOException || e is NotSupportedException || e is UriFormatException)
            {
                return new Answer(Outcome.Unreachable, null, "network", null);
            }
        }

        public class Answer
        {
            public Outcome Result { get; }
            public string ReportId { get; }
            public string Reason { get; }
            private readonly string _serverMessage;

            public Answer(Outcome result, string reportId, string reason, string serverMessage)
            {
                Result = result;
                ReportId = reportId;
                Reason = reason;
                _serverMessage = serverMessage;
            }

            public bool Ok => Result == Outcome.Sent;

            /// <summary>A rejection shows the server's own message when it sent one.</summary>
            public string Message =>
                Result == Outcome.Sent ? Loc.T("I18nQa.Report.Thanks")
                : Result == Outcome.Unreachable ? Loc.T("I18nQa.Report.Unreachable")
                : _serverMessage ?? Loc.T("I18nQa.Report.Rejected");
        }
    }
}
