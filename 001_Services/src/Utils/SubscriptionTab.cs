/*
 * The rules of the subscription tab in Options: which tab a request opens, which activation and Pro
 * code blocks show in email/PIN mode or with the old code, how the PIN is masked, and the account and
 * buy links the tab opens.
 */
using Services.Definitions;

namespace Services.Utils
{
    public class SubscriptionTab
    {
        public const string Subscription = "subscription";

        /// <summary>How a Pro copy shows what it was activated with.</summary>
        public enum ProCodeBlock { ProKey, Account, OldCode }

        /// <summary>How a Free copy is activated.</summary>
        public enum ActivationBlock { EmailPin, OldCode }

        /// <summary>The Options tab for a requested name; licence words and no name open the subscription tab.</summary>
        public static string TabFor(string tab)
        {
            if (string.IsNullOrEmpty(tab))
                return Subscription;
            tab = tab.ToLowerInvariant();
            switch (tab)
            {
                case "activate":
                case "activation":
                case "upgrade":
                case "license":
                case "licence":
                case "computers":
                    return Subscription;
                default:
                    return tab;
            }
        }

        /// <summary>Screen keys that mean the subscription go to its Options tab.</summary>
        public static string RedirectKey(string key)
        {
            if (key == null)
                return null;
            switch (key)
            {
                case "subscription":
                case "activate":
                case "upgrade":
                case "options:activate":
                case "options:upgrade":
                case "options:license":
                case "options:computers":
                    return "options:" + Subscription;
                default:
                    return key;
            }
        }

        /// <summary>The account page opened at one of its sections (computers, free, lost-pin...).</summary>
        public static string AccountUrl(string accountUrl, string section)
        {
            var url = AppLink.AddParam(accountUrl, "section", section);
            return AppLink.AddParam(url, "src", "app-options");
        }

        /// <summary>The buy page for this install, with the checkout token the app then watches.</summary>
        public static string GetProUrl(string buyUrl, object computer, string checkoutToken)
        {
            var url = buyUrl;
            if (computer != null) url = AppLink.AddParam(url, "computer", computer.ToString());
            if (!string.IsNullOrEmpty(checkoutToken)) url = AppLink.AddParam(url, "token", checkoutToken);
            return AppLink.AddParam(url, "src", "options");
        }

        /// <summary>The PIN as dots, one per digit; nothing for no PIN.</summary>
        public static string MaskPin(string pin)
        {
            return string.IsNullOrEmpty(pin) ? "" : new string('\u2022', pin.Length);
        }

        /// <summary>Email/PIN mode shows the account (or the old code when no email is known); otherwise the Pro key.</summary>
        public static ProCodeBlock ProBlockFor(bool emailPinOn, bool hasEmail)
        {
            if (!emailPinOn)
                return ProCodeBlock.ProKey;
            return hasEmail ? ProCodeBlock.Account : ProCodeBlock.OldCode;
        }

        public static ActivationBlock BlockFor(bool emailPinOn, bool useOldCode)
        {
            return emailPinOn && !useOldCode ? ActivationBlock.EmailPin : ActivationBlock.OldCode;
        }

        public static bool ShowLostPin(bool emailPinOn, bool useOldCode)
        {
            return BlockFor(emailPinOn, useOldCode) == ActivationBlock.EmailPin;
        }

        /// <summary>The text key of the link to the other way of activating.</summary>
        public static string OtherKey(bool emailPinOn)
        {
            return emailPinOn ? "Options.Subscription.Other.OldCode" : "Options.Subscription.Other.EmailPin";
        }

        /// <summary>The text key of the line on adding another PC.</summary>
        public static string AddPcKey(bool emailPinOn)
        {
            return emailPinOn ? "Options.Subscription.AddPc.EmailPin" : "Options.Subscription.AddPc.Code";
        }
    }
}
