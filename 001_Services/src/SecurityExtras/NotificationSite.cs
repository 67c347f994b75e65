/* One site a browser profile lets send notifications (or blocks): the browser, profile folder, origin as the browser keeps it, domain, kind ("allow"/"block") and how the site is rated. */
namespace Services.SecurityExtras
{
    public class NotificationSite
    {
        public string Browser { get; set; }
        public string Profile { get; set; }
        public string Origin { get; set; }
        public string Domain { get; set; }
        public string Kind { get; set; }
        /// <summary>"Spam", "Looks fine" or "Unknown".</summary>
        public string Rating { get; set; }
    }
}
