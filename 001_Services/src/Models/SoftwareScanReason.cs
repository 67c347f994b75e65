/*
 * Why the software-updates check has no list to show.
 */
namespace Services.Models
{
    public enum SoftwareScanReason
    {
        StillChecking,
        Timeout,
        WasCancelled,
        Failed,
        WingetDisabled
    }
}
