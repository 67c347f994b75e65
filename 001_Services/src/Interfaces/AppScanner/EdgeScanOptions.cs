/*
 * The Edge cleaning options. Built with one value for all.
 */
namespace Services.Interfaces.AppScanner
{
    public class EdgeScanOptions
    {
        public EdgeScanOptions(bool enabled)
        {
            IsEdgeInternetCacheEnabled = enabled;
            IsEdgeInternetHistoryEnabled = enabled;
            IsEdgeDownloadHistoryEnabled = enabled;
            IsEdgeSessionDataEnabled = enabled;
            IsEdgeTrackingCookiesEnabled = enabled;
        }

        public bool IsEdgeInternetCacheEnabled { get; set; }
        public bool IsEdgeInternetHistoryEnabled { get; set; }
        public bool IsEdgeDownloadHistoryEnabled { get; set; }
        public bool IsEdgeSessionDataEnabled { get; set; }
        public bool IsEdgeTrackingCookiesEnabled { get; set; }
    }
}
