/*
 * The Opera cleaning options. Built with one value for all.
 */
namespace Services.Interfaces.AppScanner
{
    public class OperaScanOptions
    {
        public OperaScanOptions(bool enabled)
        {
            IsOperaInternetCacheEnabled = enabled;
            IsOperaSavedPasswordsEnabled = enabled;
            IsOperaDownloadHistoryEnabled = enabled;
            IsOperaURLHistoryEnabled = enabled;
            IsOperaTrackingCookiesEnabled = enabled;
        }

        public bool IsOperaInternetCacheEnabled { get; set; }
        public bool IsOperaSavedPasswordsEnabled { get; set; }
        public bool IsOperaDownloadHistoryEnabled { get; set; }
        public bool IsOperaURLHistoryEnabled { get; set; }
        public bool IsOperaTrackingCookiesEnabled { get; set; }
    }
}
