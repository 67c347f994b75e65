/* The buy link a Pro badge opens: the buy page with this install, the checkout token, and the feature and screen the badge was on. */
using Services.Utils;

namespace Services
{
    public static class ProBadgeLinks
    {
        public static string GetProUrl(string buyUrl, object computer, string checkoutToken, string feature, string screen)
        {
            var url = buyUrl;
            if (computer != null) url = AppLink.AddParam(url, "computer", computer.ToString());
            if (!string.IsNullOrEmpty(checkoutToken)) url = AppLink.AddParam(url, "token", checkoutToken);
            if (!string.IsNullOrEmpty(feature)) url = AppLink.AddParam(url, "feature", feature);
            return AppLink.AddParam(url, "src", "badge-" + ScanResultsLink.PlaceFor(screen));
        }
    }
}
