/*
 * The sale offers: which one runs today (from offers.json in the shared data folder), whether it
 * was already shown today, its popup texts, its countdown to the end of its last day in the
 * user's time zone, and its checkout link tagged with this install.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Services.Definitions;
using Services.Localization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Services.Utils
{
    public class OfferEngine
    {
        public const string OfferPopupType = "OfferCard";
        private const string ShownPrefix = "OfferShown_";

        public class Texts
        {
            public string Title { get; set; }
            public string Percent { get; set; }
            public string FirstYear { get; set; }
            public string FirstYearPrice { get; set; }
            public string Renewal { get; set; }
            public string EndsIn { get; set; }
            public string Button { get; set; }
        }

        public static string OffersFile { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Constants.APP_DATA_FOLDER, "offers.json");

        /// <summary>The HKCU key the shown days are kept under.</summary>
        public static string ShownKey { get; set; } = Constants.REGISTRY_MAIN_KEY;

        public static List<OfferInfo> Load()
        {
            if (!File.Exists(OffersFile)) return new List<OfferInfo>();
            return JsonConvert.DeserializeObject<List<OfferInfo>>(File.ReadAllText(OffersFile)) ?? new List<OfferInfo>();
        }

        private static DateTime? Day(string text)
        {
            DateTime d;
            return DateTime.TryParseExact(text ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : (DateTime?)null;
        }

        /// <summary>The first offer whose days include today's local date.</summary>
        public static OfferInfo Current(DateTime nowLocal)
        {
            return Load().FirstOrDefault(o => o.Id != null && Day(o.StartDate) <= nowLocal.Date && nowLocal.Date <= Day(o.EndDate));
        }

        public static bool HasUnshownOfferToday()
        {
            var now = DateTime.Now;
            var offer = Current(now);
            return offer != null && ShownDay(offer) != now.ToString("yyyy-MM-dd");
        }

        public static bool IsOfferPopupType(string popupType)
        {
            return popupType == OfferPopupType;
        }

        /// <summary>Records that the offer was shown today (the install id goes to the popups log).</summary>
        public static void MarkShown(OfferInfo offer, object installId)
        {
            if (offer?.Id == null) return;
            using (var key = Registry.CurrentUser.CreateSubKey(ShownKey))
                key.SetValue(ShownPrefix + offer.Id, DateTime.Now.ToString("yyyy-MM-dd"));
            PopupTracker.Write("offer shown", offer.Id + " (install " + installId + ")");
        }

        private static string ShownDay(OfferInfo offer)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(ShownKey, false))
                return key?.GetValue(ShownPrefix + offer.Id) as string;
        }

        public static Texts PopupTexts(OfferInfo offer)
        {
            return new Texts
            {
                Title = string.IsNullOrEmpty(offer.Title) ? Loc.T("Updater.Offer.Title") : offer.Title,
                Percent = Loc.F("Updater.Offer.PercentOff", offer.Percent),
                FirstYear = Loc.T("Updater.Offer.FirstYear"),
                FirstYearPrice = offer.FirstYearPrice,
                Renewal = string.IsNullOrEmpty(offer.RenewalPrice) ? null : Loc.F("Updater.Offer.Renewal", offer.RenewalPrice),
                EndsIn = Loc.T("Updater.Offer.EndsIn"),
                Button = Loc.T("Updater.Offer.Button"),
            };
        }

        /// <summary>The end of the offer's last day (midnight after it) in the given time zone, as UTC.</summary>
        public static DateTime CountdownEndUtc(OfferInfo offer, TimeZoneInfo zone)
        {
            var last = Day(offer?.EndDate);
            if (last == null) return DateTime.MinValue;
            var end = DateTime.SpecifyKind(last.Value.AddDays(1), DateTimeKind.Unspecified);
            return TimeZoneInfo.ConvertTimeToUtc(end, zone ?? TimeZoneInfo.Local);
        }

        public static OfferCountdown Countdown(DateTime endUtc, DateTime nowUtc)
        {
            var left = endUtc - nowUtc;
            if (left <= TimeSpan.Zero) return new OfferCountdown { Over = true };
            return new OfferCountdown { Days = left.Days, Hours = left.Hours, Minutes = left.Minutes, Seconds = left.Seconds };
        }

        /// <summary>The offer's checkout page (or the buy page) with the offer id, tagged as a popup purchase of this install.</summary>
        public static string CheckoutLink(OfferInfo offer, object installId)
        {
            var url = string.IsNullOrEmpty(offer?.Url) ? Constants.BUY_NOW_LINK : offer.Url;
            if (offer?.Id != null) url = AppLink.AddParam(url, "offer", offer.Id);
            return AppCounting.Purchase(url, "popup", "offer");
        }

        public static void TrackFailed(string what)
        {
            PopupTracker.Write("offer failed", what);
        }
    }
}
