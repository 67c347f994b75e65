/*
 * The links that renew an ended Pro subscription: the plain renew page, and the half-price offer
 * tagged with the place that showed it.
 */
using Services.Definitions;

namespace Services.Utils
{
    public static class RenewLink
    {
        public static string Url()
        {
            return AppLink.AddParam(Constants.RenewSubcriptionWithStatsUrl, "install", AppCounting.LinkInstallId());
        }

        public static string HalfOffUrl(string tag)
        {
            var url = Constants.DISCOUNT_50_URL;
            if (!string.IsNullOrEmpty(tag)) url = AppLink.AddParam(url, "src", tag);
            return AppLink.AddParam(url, "install", AppCounting.LinkInstallId());
        }
    }
}
