/*
 * Wraps one site that may send notifications as a display row, keeping the NotificationSite
 * alongside its domain, browser and rating. RatingText localizes the three known ratings and hands
 * any other rating to TrustDisplay.Text.
 */
using Services.Localization;
using Prism.Mvvm;
using Services.SecurityExtras;

namespace FennoLin.ViewModels.NewUi.Screens
{
    // One site allowed to send notifications, with the browser and its rating.
    public class NotifRow
    {
        public NotificationSite Site { get; set; }
        public string Domain { get; set; }
        public string Detail { get; set; }
        public string Browser { get; set; }
        public string Rating { get; set; }
        /// <summary>The words for the site's permission kind (allowed or blocked), as the list shows them.</summary>
        public string Kind { get; set; }
        /// <summary>
        /// An exact, case-sensitive match on the English rating Spam, separate from the localized
        /// RatingText.
        /// </summary>
        public bool IsSpam { get { return Rating == "Spam"; } }
        /// <summary>The warning line a spam site carries; empty for any other site.</summary>
        public string Banner { get { return IsSpam ? Loc.T("Secure.Notifications.Banner.Spam") : ""; } }
        public string RatingText
        {
            get
            {
                switch (Rating)
                {
                    case "Spam": return Loc.T("Secure.Notifications.Rating.Spam");
                    case "Looks fine": return Loc.T("Secure.Notifications.Rating.LooksFine");
                    case "Unknown": return Loc.T("Secure.Notifications.Rating.Unknown");
                    default: return Services.TrustRating.TrustDisplay.Text(Rating);
                }
            }
        }
    }
}
