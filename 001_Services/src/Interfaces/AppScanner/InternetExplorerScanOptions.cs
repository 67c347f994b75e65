/*
 * The Internet Explorer cleaning options. Built with one value for all.
 */
namespace Services.Interfaces.AppScanner
{
    public class InternetExplorerScanOptions
    {
        public InternetExplorerScanOptions(bool enabled)
        {
            IsIETemporaryFilesEnabled = enabled;
            IsIEHistoryDataEnabled = enabled;
            IsIERecentlyTypedURLsEnabled = enabled;
            IsIETrackingCookiesEnabled = enabled;
        }

        public bool IsIETemporaryFilesEnabled { get; set; }
        public bool IsIEHistoryDataEnabled { get; set; }
        public bool IsIERecentlyTypedURLsEnabled { get; set; }
        public bool IsIETrackingCookiesEnabled { get; set; }
    }
}
