/*
 * The rules for "your Pro has ended": what each licence check saw (Observe), whether the one-time
 * notice is due, which buttons each reason gets and where they lead, and which banner the home
 * screen shows (past due while still Pro, ended after). The state is kept as JSON by the caller.
 */
using Newtonsoft.Json;
using Services.Definitions;
using System;
using System.Globalization;

namespace Services.Utils
{
    public enum ProEndedReason
    {
        Unknown = 0,
        PaymentFailed,
        Ended,
        Removed,
        Refunded,
        Chargeback
    }

    public enum ProEndedAction
    {
        NotNow = 0,
        UpdateCard,
        Renew,
        RenewSubscription,
        ActivateAgain,
        ContactSupport
    }

    public enum BillingProvider
    {
        None = 0,
        Stripe,
        PayPal
    }

    public enum LicenseBannerKind
    {
        None = 0,
        PastDue,
        Ended
    }

    /// <summary>What the licence server said about this licence on its last answer.</summary>
    public enum LicenseAnswerKind
    {
        Active = 0,
        PastDue,
        PaymentFailed,
        Ended,
        Removed,
        Refunded,
        Chargeback
    }

    public class LicenseAnswer
    {
        public LicenseAnswerKind Kind { get; set; }
        public BillingProvider Provider { get; set; }
        /// <summary>yyyy-MM-dd, or null.</summary>
        public string EndedDate { get; set; }
        public string RetryDate { get; set; }
    }

    public class ProEndedState
    {
        public bool WasPro { get; set; }
        /// <summary>When Pro was first seen gone; 0 while Pro (or never Pro).</summary>
        public long EndedSeenUtcTicks { get; set; }
        public ProEndedReason Reason { get; set; }
        public bool DialogShown { get; set; }
        public string EndedDate { get; set; }
        public bool PastDue { get; set; }
        public string RetryDate { get; set; }
        public BillingProvider Provider { get; set; }
        public LicenseBannerKind ClosedBanner { get; set; }
    }

    public static class ProEnded
    {
        /// <summary>Recorded by the licence check with each server answer; null when none came.</summary>
        public static LicenseAnswer LastAnswer { get; set; }

        public static string Serialize(ProEndedState s)
        {
            return JsonConvert.SerializeObject(s ?? new ProEndedState());
        }

        public static ProEndedState Deserialize(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new ProEndedState();
            return JsonConvert.DeserializeObject<ProEndedState>(json) ?? new ProEndedState();
        }

        /// <summary>
        /// Records one licence check. While Pro, the ended marks are cleared and a past-due answer
        /// is kept for the banner. The first check that finds Pro gone after it was seen marks
        /// the end and its reason: the server's answer first, then an expiry date that has passed
        /// (Ended), then a missing code or full seats (Removed).
        /// </summary>
        public static void Observe(ProEndedState s, bool pro, bool hasCode, bool seatsFull, LicenseAnswer answer, DateTime? expiry, DateTime nowUtc)
        {
            if (pro)
            {
                s.WasPro = true;
                s.EndedSeenUtcTicks = 0;
                s.DialogShown = false;
                s.Reason = ProEndedReason.Unknown;
                s.EndedDate = null;
                bool pastDue = answer != null && answer.Kind == LicenseAnswerKind.PastDue;
                if (pastDue && !s.PastDue && s.ClosedBanner == LicenseBannerKind.PastDue) s.ClosedBanner = LicenseBannerKind.None;
                s.PastDue = pastDue;
                s.RetryDate = pastDue ? answer.RetryDate : null;
                if (pastDue) s.Provider = answer.Provider;
                return;
            }
            s.PastDue = false;
            if (!s.WasPro || s.EndedSeenUtcTicks != 0) return;

            s.EndedSeenUtcTicks = nowUtc.Ticks;
            s.DialogShown = false;
            if (s.ClosedBanner == LicenseBannerKind.Ended) s.ClosedBanner = LicenseBannerKind.None;
            if (answer != null && answer.Kind != LicenseAnswerKind.Active && answer.Kind != LicenseAnswerKind.PastDue)
            {
                s.Reason = ReasonOf(answer.Kind);
                s.Provider = answer.Provider;
                s.EndedDate = answer.EndedDate;
            }
            else if (hasCode && expiry.HasValue && expiry.Value <= nowUtc)
            {
                s.Reason = ProEndedReason.Ended;
                s.EndedDate = expiry.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            else if (!hasCode || seatsFull)
                s.Reason = ProEndedReason.Removed;
            else
                s.Reason = ProEndedReason.Unknown;
        }

        private static ProEndedReason ReasonOf(LicenseAnswerKind kind)
        {
            switch (kind)
            {
                case LicenseAnswerKind.PaymentFailed: return ProEndedReason.PaymentFailed;
                case LicenseAnswerKind.Ended: return ProEndedReason.Ended;
                case LicenseAnswerKind.Removed: return ProEndedReason.Removed;
                case LicenseAnswerKind.Refunded: return ProEndedReason.Refunded;
                case LicenseAnswerKind.Chargeback: return ProEndedReason.Chargeback;
                default: return ProEndedReason.Unknown;
            }
        }

        /// <summary>The one-time notice is due once Pro was seen gone, while still Free, until shown.</summary>
        public static bool ShouldShowDialog(ProEndedState s, bool pro)
        {
            return s != null && !pro && s.WasPro && s.EndedSeenUtcTicks != 0 && !s.DialogShown;
        }

        public static void MarkDialogShown(ProEndedState s)
        {
            s.DialogShown = true;
        }

        /// <summary>A notice may interrupt only when the user is not busy, not in do-not-disturb, not on a call and no other window is open.</summary>
        public static bool MayInterruptNow(bool userBusy, bool doNotDisturb, bool cameraOrMicInUse, bool overlayOpen)
        {
            return !userBusy && !doNotDisturb && !cameraOrMicInUse && !overlayOpen;
        }

        public static LicenseBannerKind HomeBanner(ProEndedState s, bool pro)
        {
            if (s == null) return LicenseBannerKind.None;
            if (pro)
                return s.PastDue && s.ClosedBanner != LicenseBannerKind.PastDue ? LicenseBannerKind.PastDue : LicenseBannerKind.None;
            return s.WasPro && s.EndedSeenUtcTicks != 0 && s.ClosedBanner != LicenseBannerKind.Ended ? LicenseBannerKind.Ended : LicenseBannerKind.None;
        }

        public static void CloseBanner(ProEndedState s, LicenseBannerKind kind)
        {
            s.ClosedBanner = kind;
        }

        public static ProEndedAction PrimaryAction(ProEndedReason reason)
        {
            switch (reason)
            {
                case ProEndedReason.PaymentFailed: return ProEndedAction.UpdateCard;
                case ProEndedReason.Removed: return ProEndedAction.ActivateAgain;
                case ProEndedReason.Refunded:
                case ProEndedReason.Chargeback: return ProEndedAction.ContactSupport;
                default: return ProEndedAction.Renew;
            }
        }

        public static ProEndedAction SecondaryAction(ProEndedReason reason)
        {
            return reason == ProEndedReason.Removed ? ProEndedAction.ContactSupport : ProEndedAction.NotNow;
        }

        /// <summary>
        /// The page a button opens: the account's billing page for a card update (authComplete
        /// when the user is still signed in as Pro), the renew page for a renewal, nothing for the rest.
        /// </summary>
        public static string ButtonUrl(ProEndedAction action, BillingProvider provider, bool authComplete, string activationCode)
        {
            string url;
            switch (action)
            {
                case ProEndedAction.UpdateCard:
                    url = Constants.MY_ACCOUNT_URL + "?action=update-card";
                    if (provider != BillingProvider.None) url += "&provider=" + provider.ToString().ToLowerInvariant();
                    if (authComplete) url += "&auth=1";
                    break;
                case ProEndedAction.Renew:
                case ProEndedAction.RenewSubscription:
                    url = Constants.RenewSubcriptionWithStatsUrl + "?src=pro_ended";
                    break;
                default:
                    return null;
            }
            if (!string.IsNullOrEmpty(activationCode)) url += "&code=" + Uri.EscapeDataString(activationCode);
            return url;
        }

        /// <summary>A date kept as text (yyyy-MM-dd or any invariant form) or a DateTime; null otherwise.</summary>
        public static DateTime? ParseDate(object value)
        {
            if (value is DateTime d) return d;
            var text = value as string;
            if (string.IsNullOrWhiteSpace(text)) return null;
            DateTime parsed;
            if (DateTime.TryParseExact(text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) return parsed;
            if (DateTime.TryParse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed)) return parsed;
            return null;
        }
    }
}
