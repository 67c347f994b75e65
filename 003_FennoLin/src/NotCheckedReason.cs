/* Why a scan category has no result: it did not answer in time, the user stopped it, or it failed. */
namespace FennoLin
{
    public enum NotCheckedReason
    {
        NoResponse,
        Cancelled,
        Failed
    }
}
