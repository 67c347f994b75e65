/*
 * The answer to an uploaded translation report: how it went, and the status text the report
 * page shows for it.
 */
namespace Services.Localization
{
    public class TranslationReport
    {
        public enum Outcome { Sent, Rejected, Unreachable }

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
