/* The notification switches of the new options screen (protection alerts, what's new,
   subscription reminders, offers, problems), kept under the product's registry key. Load takes a
   snapshot; Save writes it back. */
using System;

namespace Services.Settings
{
    public class NotifySettings
    {
        public bool Protection { get; set; }
        public bool WhatsNew { get; set; }
        public bool Subscription { get; set; }
        public bool Offers { get; set; }
        public bool Problems { get; set; }

        public bool ProtectionStatusAlert { get { return Protection; } }
        public bool WhatsNewAlert { get { return WhatsNew; } }
        public bool SubscriptionAlert { get { return Subscription; } }
        public bool OffersAlert { get { return Offers; } }
        public bool ProblemsAlert { get { return Problems; } }

        public static NotifySettings Load()
        {
            return new NotifySettings
            {
                Protection = ProductKey.ToBool(ProductKey.Read("NotifyProtection"), true),
                WhatsNew = ProductKey.ToBool(ProductKey.Read("NotifyWhatsNew"), true),
                Subscription = ProductKey.ToBool(ProductKey.Read("NotifySubscription"), true),
                Offers = ProductKey.ToBool(ProductKey.Read("NotifyOffers"), true),
                Problems = ProductKey.ToBool(ProductKey.Read("NotifyProblems"), true)
            };
        }

        /// <summary>
        /// Sets the switch of the given options card first (Settings_notifyProtection,
        /// Settings_notifyWhatsNew, ...), then writes all switches. False when the write failed.
        /// </summary>
        public bool Save(string cardId = null, bool on = false)
        {
            switch (cardId)
            {
                case "Settings_notifyProtection": Protection = on; break;
                case "Settings_notifyWhatsNew": WhatsNew = on; break;
                case "Settings_notifySubscription": Subscription = on; break;
                case "Settings_notifyOffers": Offers = on; break;
                case "Settings_notifyProblems": Problems = on; break;
            }
            try
            {
                ProductKey.Write("NotifyProtection", ProductKey.FromBool(Protection));
                ProductKey.Write("NotifyWhatsNew", ProductKey.FromBool(WhatsNew));
                ProductKey.Write("NotifySubscription", ProductKey.FromBool(Subscription));
                ProductKey.Write("NotifyOffers", ProductKey.FromBool(Offers));
                ProductKey.Write("NotifyProblems", ProductKey.FromBool(Problems));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
