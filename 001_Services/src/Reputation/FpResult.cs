/*
 * What became of a false-positive report. Callers name the same outcomes several ways: a report the
 * lab received is Sent (ReportSent, Submitted), one it already had is AlreadyKnown (Acknowledged).
 */
namespace Services.Reputation
{
    public enum FpResult
    {
        Sent,
        ReportSent = Sent,
        Submitted = Sent,
        AlreadyKnown,
        Acknowledged = AlreadyKnown,
        /// <summary>There was nothing to report: the detection carries no name, path or hash.</summary>
        Ignored,
        /// <summary>Not sent now; kept and sent again by RetryQueued.</summary>
        CouldNotSend
    }
}
