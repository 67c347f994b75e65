/*
 * The Firefox cleaning options. Built with one value for all.
 */
namespace Services.Interfaces.AppScanner
{
    public class FirefoxScanOptions
    {
        public FirefoxScanOptions(bool enabled)
        {
            IsFirefoxInternetCacheEnabled = enabled;
            IsFirefoxSavedPasswordsEnabled = enabled;
            IsFirefoxDownloadHistoryEnabled = enabled;
            IsFirefoxURLHistoryEnabled = enabled;
            IsFirefoxTrackingCookiesEnabled = enabled;
        }

        public bool IsFirefoxInternetCacheEnabled { get; set; }
        public bool IsFirefoxSavedPasswordsEnabled { get; set; }
        public bool IsFirefoxDownloadHistoryEnabled { get; set; }
        public bool IsFirefoxURLHistoryEnabled { get; set; }
        public bool IsFirefoxTrackingCookiesEnabled { get; set; }
    }
}
