/*
 * The small flags alert popups add about a program: where it sends data ("Sends data to
 * Singapore") and how recently it arrived on the PC ("Installed today", "Installed 3 days ago").
 */
using System;
using System.Globalization;
using Services.Localization;

namespace Services
{
    public static class AlertWording
    {
        /// <summary>Arrivals older than this are not worth a flag.</summary>
        public const int RecentDays = 7;

        /// <summary>The country flag for a two-letter country code; null when there is no known country.</summary>
        public static string SendingTo(string countryCode)
        {
            if (string.IsNullOrWhiteSpace(countryCode)) return null;
            try { return Loc.F("Alerts.SendingTo", new RegionInfo(countryCode.Trim()).DisplayName); }
            catch (ArgumentException) { return null; }
        }

        /// <summary>How long ago the file arrived, by calendar day; null when unknown or a week or more ago.</summary>
        public static string Arrived(DateTime? createdUtc, DateTime nowUtc)
        {
            if (!createdUtc.HasValue) return null;
            int days = (int)(nowUtc.ToLocalTime().Date - createdUtc.Value.ToLocalTime().Date).TotalDays;
            if (days <= 0) return Loc.T("Alerts.Installed.Today");
            if (days == 1) return Loc.T("Alerts.Installed.Yesterday");
            if (days < RecentDays) return Loc.P("Alerts.Installed.DaysAgo", days);
            return null;
        }
    }
}
