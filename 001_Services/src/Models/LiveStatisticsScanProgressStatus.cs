/*
 * The live counters a scan engine publishes for the result tiles: registry errors and tracking cookies found so far.
 */
namespace Services.Models
{
    public class LiveStatisticsScanProgressStatus
    {
        public uint LiveRegistryErrors { get; set; }
        public uint LiveTrackingCookiesErrors { get; set; }
    }
}
