/*
 * Decides whether a popup type may appear now and records when one did. The public MayShow first
 * applies the user's notification settings. It then hands over to the internal overload, which
 * applies the type rules to today's date, the stored last-shown day and a lazy sale-due check.
 * Those inputs are passed in as arguments, so the overload can be driven with fixed values.
 * RecordShown and RecordDay store the local day as "yyyy-MM-dd" along with the type, and
 * LastShownDay and PopupShownToday read that day back.
 */
using System;
using Services.Settings;
using Services.Utils;

namespace EvlaNex.Utils
{
    /// <summary>
    /// At most one sale popup per day, plus guards on every popup. Uninstall
    /// follow ups and the winback and license cards are exempt.
    /// </summary>
    public static class PopupPolicy
    {
        const string SETTING_LAST_POPUP_DAY = "PopupShownDay";
        const string SETTING_LAST_POPUP_TYPE = "PopupShownType";

        /// <summary>
        /// MayShow compares these values with "&lt;". Uninstall (2) and Issues (3) sit below Sale
        /// (4), so they give way when a sale is due today.
        /// </summary>
        public enum Kind
        {
            NotAllowed = -2,  //unknown popup type
            Exempt = -1,      //uninstall follow up, winback, license cards: always allowed
            Uninstall = 2,    //right after the moment
            Issues = 3,       //SmartScan result, free scan result: user came to find things
            Sale = 4,         //offers: the daily cap
        }

        public static Kind KindOf(string popupType)
        {
            // Matching is exact and case-sensitive. Any other string, null included, falls to
            // NotAllowed.
            switch (popupType)
            {
                case "OfferCard":
                    return Kind.Sale;
                case "SmartScanResult":
                case "FreeWeeklyScanPopup":
                    return Kind.Issues;
                case "AppUinstalledPopup":
                case "AppUninstalledCleanedPopup":
                case "WinBackCard":
                case "LicenseRenewCard":
                case "LicensePastDueCard":
                    return Kind.Exempt;
                default:
                    return Kind.NotAllowed;
            }
        }

        /// <summary>True when this popup may be shown right now, otherwise the reason</summary>
        public static bool MayShow(string popupType, out string reason)
        {
            var settings = NotifySettings.Load();

            //notification settings
            if (KindOf(popupType) == Kind.Sale && !settings.Offers)
            {
                reason = "offers turned off in Settings";
                return false;
            }
            if ((popupType == "WinBackCard" || popupType == "LicenseRenewCard" || popupType == "LicensePastDueCard")
                && !settings.Subscription)
            {
                reason = "subscription reminders turned off in Settings";
                return false;
            }
            // IsSaleDueToday is passed as a delegate, so it only runs when the internal overload
            // reaches the priority check.
            return MayShow(popupType, DateTime.Now, IsSaleDueToday, LastShownDay(), out reason);
        }

        internal static bool MayShow(string popupType, DateTime now, Func<bool> saleDueToday,
            string lastShownDay, out string reason)
        {
            reason = null;
            Kind kind = KindOf(popupType);
            if (kind == Kind.NotAllowed)
            {
                reason = "popup type not allowed";
                return false;
            }
            // Exempt types skip both the daily limit and the sale priority.
            if (kind == Kind.Exempt) return true;

            // A popup recorded earlier on the same local day blocks every non-exempt type,
            // including a second sale. A null or older stored day never matches.
            if (lastShownDay == now.ToString("yyyy-MM-dd"))
            {
                reason = "a popup was already shown today";
                return false;
            }
            // A sale itself is never held back by this check. SafeInvoke turns a null delegate or
            // a throwing check into false, so a failed check never blocks.
            if (kind < Kind.Sale && SafeInvoke(saleDueToday))
            {
                reason = "a sale popup is due today (higher priority)";
                return false;
            }
            return true;
        }

        /// <summary>True once today already got one popup</summary>
        public static bool PopupShownToday()
        {
            return LastShownDay() == DateTime.Now.ToString("yyyy-MM-dd");
        }

        /// <summary>Call right before the user is invited to open a popup</summary>
        public static void RecordShown(string popupType)
        {
            try
            {
                Kind kind = KindOf(popupType);
                // Exempt and unknown types do not use up the daily slot.
                if (kind == Kind.Exempt || kind == Kind.NotAllowed) return;
                SettingsHelper.SetValue(SETTING_LAST_POPUP_DAY, DateTime.Now.ToString("yyyy-MM-dd"));
                SettingsHelper.SetValue(SETTING_LAST_POPUP_TYPE, popupType);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Same daily one popup rule without the Kind check, for popups that
        /// open themselves.
        /// </summary>
        public static void RecordDay(string popupType)
        {
            try
            {
                // Records the day for any type string, exempt types included, so the popups that
                // call this use up the daily slot.
                SettingsHelper.SetValue(SETTING_LAST_POPUP_DAY, DateTime.Now.ToString("yyyy-MM-dd"));
                SettingsHelper.SetValue(SETTING_LAST_POPUP_TYPE, popupType);
            }
            catch (Exception) { }
        }

        private static string LastShownDay()
        {
            // A read failure gives null, which counts as nothing shown yet.
            try { return SettingsHelper.GetValue(SETTING_LAST_POPUP_DAY); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// A sale popup is due today when an offer is still unshown today
        /// and sale offers are not suppressed.
        /// </summary>
        private static bool IsSaleDueToday()
        {
            //license ended or canceled: no sales
            if (new Services.SubscriptionUtils().SuppressSaleOffers()) return false;
            // Suppression is checked first, so OfferEngine is not asked when sales are suppressed.
            return OfferEngine.HasUnshownOfferToday();
        }

        private static bool SafeInvoke(Func<bool> f)
        {
            // Returns false for a null delegate or any exception, which leaves the popup allowed.
            try { return f != null && f(); }
            catch (Exception) { return false; }
        }
    }
}
