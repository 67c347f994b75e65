/*
 * The "Get Pro" links of the scan flow: the results page told what the clean removed per
 * category and how many quick-check findings the Free copy left, and the place tag for a screen.
 */
using System.Collections.Generic;
using System.Globalization;
using Services.Definitions;
using Services.Utils;

namespace Services
{
    public static class ScanResultsLink
    {
        public static string Done(CleanTally tally, List<string> cleanKeys, bool quickLeft, int quickCount, object appVersion)
        {
            var url = AppLink.AddParam(Constants.BuyNowUrlFree_New, "src", "app-done");
            if (appVersion != null) url = AppLink.AddParam(url, "v", appVersion.ToString());
            foreach (var key in cleanKeys ?? new List<string>())
                url = AppLink.AddParam(url, "c_" + key, (tally?.Count(key) ?? 0).ToString(CultureInfo.InvariantCulture));
            url = AppLink.AddParam(url, "mb", ((tally?.Bytes(null) ?? 0) / (1024 * 1024)).ToString(CultureInfo.InvariantCulture));
            if (quickLeft) url = AppLink.AddParam(url, "left", quickCount.ToString(CultureInfo.InvariantCulture));
            return url;
        }

        /// <summary>The place tag for a screen key: "secure:ransomware" gives "app-secure-ransomware", none gives "app".</summary>
        public static string PlaceFor(string screen)
        {
            if (string.IsNullOrWhiteSpace(screen)) return "app";
            return "app-" + screen.Trim().ToLowerInvariant().Replace(':', '-').Replace(' ', '-');
        }
    }
}
