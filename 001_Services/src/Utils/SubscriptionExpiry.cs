/*
 * Remembers when the win-back offer for an ended subscription was last shown, so it is not shown
 * again too soon.
 */
using System;
using System.Globalization;
using Services.Settings;

namespace Services.Utils
{
    public static class SubscriptionExpiry
    {
        public const string WinBackShownValue = "WinBackShownUtc";

        /// <summary>Records the offer as shown at whenUtc, or now when null.</summary>
        public static void MarkWinBackShown(DateTime? whenUtc)
        {
            var when = (whenUtc ?? DateTime.UtcNow).ToUniversalTime();
            ProductKey.Write(WinBackShownValue, when.Ticks.ToString(CultureInfo.InvariantCulture));
        }
    }
}
