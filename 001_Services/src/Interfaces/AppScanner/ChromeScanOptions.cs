/*
 * The Chrome cleaning options. Built with one value for all.
 */
namespace Services.Interfaces.AppScanner
{
    public class ChromeScanOptions
    {
        public ChromeScanOptions(bool enabled)
        {
            IsChromeInternetCacheEnabled = enabled;
            IsChromeSavedPasswordsEnabled = enabled;
            IsChromeDownloadHistoryEnabled = enabled;
            IsChromeURLHistoryEnabled = enabled;
            IsChromeTrackingCookiesEnabled = enabled;
        }

        public bool IsChromeInternetCacheEnabled { get; set; }
        public bool IsChromeSavedPasswordsEnabled { get; set; }
        public bool IsChromeDownloadHistoryEnabled { get; set; }
        public bool IsChromeURLHistoryEnabled { get; set; }
        public bool IsChromeTrackingCookiesEnabled { get; set; }
    }
}
