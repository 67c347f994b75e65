/*
 * How the subscription card shows an activation code (whole, in groups of four, or masked down
 * to its last group) and the "Activated on N of M computers." line from the licence server's
 * subscription details when the computer list cannot be read.
 */
using System;
using System.Linq;
using Services.Localization;
using Services.Models;

namespace Services.Utils
{
    public static class SubscriptionView
    {
        private const int Group = 4;
        private const char Hidden = '•';

        /// <summary>The code in groups of four ("1234 5678 ..."); null gives an empty text.</summary>
        public static string Full(string code)
        {
            var plain = ActivationCodeFormat.Normalize(code) ?? "";
            return string.Join(" ", Enumerable.Range(0, (plain.Length + Group - 1) / Group)
                .Select(i => plain.Substring(i * Group, Math.Min(Group, plain.Length - i * Group))));
        }

        /// <summary>Every group but the last hidden, so the code can be told apart without being shown.</summary>
        public static string Mask(string code)
        {
            var plain = ActivationCodeFormat.Normalize(code) ?? "";
            var keep = plain.Length <= Group ? 0 : (plain.Length - 1) % Group + 1;
            return Full(new string(Hidden, plain.Length - keep) + plain.Substring(plain.Length - keep));
        }

        /// <summary>The seat line from the subscription details; null, with the reason, when they hold no seat count.</summary>
        public static string ComputersLine(SubscriptionDetails details, ref string reason)
        {
            if (details == null) { reason = "no subscription details"; return null; }
            if (details.Computers_Total <= 0) { reason = "no seat count in the subscription details"; return null; }
            return Loc.F("Options.Subscription.ActivatedOn", Loc.N(details.Computers), Loc.N(details.Computers_Total));
        }
    }
}
