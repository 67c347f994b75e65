/*
 * How an update of one program ended.
 */
namespace Services.Interfaces.SoftwareUpdater
{
    public enum SoftwareUpdateStatus
    {
        OK,
        RestartRequired,
        Failed,
        Cancelled,
        AwaitingApproval,
        NotAvailble,
        DownloadFileHashMismatch,
        PackageMissing
    }
}
