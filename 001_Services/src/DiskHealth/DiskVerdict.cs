/*
 * What a drive's health check concluded.
 */
namespace Services.DiskHealth
{
    public enum DiskVerdict
    {
        Good,
        Caution,
        Warning,
        Bad,
        NowFailing,
        Unreadable
    }
}
