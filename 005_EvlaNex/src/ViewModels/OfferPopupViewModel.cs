/*
 * Backs the offer popup and its card variant. Static fields, set before construction, pick one
 * mode in this order: a "renew" license card, a "pastdue" license card, the half off win back, or
 * an OfferInfo whose texts come from OfferEngine. The constructor fixes every text and flag once,
 * since those properties are get-only. The buy button reads the same statics at click time, builds
 * the matching URL, opens the browser and closes the window. In offer mode, a one-second timer
 * refreshes the countdown and closes the popup when the offer ends.
 */
using System;
using System.Windows.Input;
using System.Windows.Threading;
using CommandLine;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Services;
using Services.Localization;
using Services.Settings;
using Services.Utils;
using FennoLin.Utils;
using EvlaNex.Events;

namespace EvlaNex.ViewModels
{
    // Offer popup: the first year percent off, the first year and renewal
    // prices and a countdown until the offer ends. Also shows the half off
    // win back message and the renew / past due subscription cards.
    public class OfferPopupViewModel : BindableBase
    {
        private readonly IEventAggregator _eventAggregator;
        
        /// <summary>The offer this popup shows</summary>
        public static OfferInfo CurrentOffer;

        /// <summary>Half off win back message instead of an offer</summary>
        public static bool WinBack;

        /// <summary>Win back as a one time deal</summary>
        public static bool WinBackIsOneTime;

        /// <summary>Subscription card shown instead of the offer popup: renew, or past due</summary>
        public static string LicenseCard;

        /// <summary>Past due card: when the billing is retried (null = unknown)</summary>
        public static DateTime? PastDueRetry;

        /// <summary>Past due card: which billing platform handles the payment</summary>
        public static BillingProvider PastDueProvider;

        /// <summary>
        /// Copied once from CurrentOffer in the constructor, so later changes to CurrentOffer leave
        /// this instance's countdown and buy link alone. WinBack and LicenseCard, by contrast, are
        /// read live in ExecuteBuyNow and SaveDontShowAgain.
        /// </summary>
        private readonly OfferInfo _offer; //the offer shown, null keeps the defaults
        private DispatcherTimer _timer;
        /// <summary>
        /// Starts false whatever the stored notification setting is. Only the setter writes the
        /// setting.
        /// </summary>
        private bool _dontShowAgain;
        
        public OfferPopupViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            _offer = CurrentOffer;
            this.BuyNowCommand = new DelegateCommand(this.ExecuteBuyNow);
            this.ClosePopupCommand = new DelegateCommand(() =>
            {
                this._eventAggregator.GetEvent<CloseWindowInstantlyEvent>().Publish();
            });
            // LicenseCard outranks WinBack, which outranks the offer. When none applies, the texts
            // stay null, ShowPrices and ShowCountdown stay false and no timer starts.
            if (LicenseCard == "renew")
            {
                //subscription card, renew message
                Title = Loc.T("Updater.Renew.Title");
                ButtonText = Loc.T("Updater.Renew.GetPro");
                ShowPercent = false;
            }
            else if (LicenseCard == "pastdue")
            {
                //past due card, with the retry date when it is known
                Title = PastDueRetry.HasValue
                    ? Loc.F("Home.PastDue.Text", MediumDate(PastDueRetry.Value))
                    : Loc.T("Home.PastDue.TextNoDate");
                // The past due card hides both the percent and the feature list. The renew card
                // hides only the percent.
                ButtonText = Loc.T("Home.ProEnded.Button.UpdateCard");
                ShowPercent = false;
                ShowFeatures = false;
            }
            else if (WinBack)
            {
                //lapsed customer, half off
                Title = Loc.T("Updater.Offer.Title.Later");
                // The win back percent is fixed at 50, and no prices or countdown are shown for
                // it.
                PercentText = Loc.F("Updater.Offer.PercentOff", 50);
                FirstYearText = Loc.T("Updater.Offer.FirstYear");
                ButtonText = Loc.T("Updater.Renew.HalfOff");
            }
            else if (_offer != null)
            {
                //the offer text comes from OfferEngine; only timers and buttons are popup stuff
                OfferEngine.Texts t = OfferEngine.PopupTexts(_offer);
                Title = t.Title;
                PercentText = t.Percent;
                FirstYearText = t.FirstYear;
                FirstYearPriceText = t.FirstYearPrice;
                RenewalText = t.Renewal;
                EndsInText = t.EndsIn;
                ButtonText = t.Button;
                ShowPrices = true;
                ShowCountdown = true;
                // The timer starts only in offer mode, the one mode where Count asks OfferEngine
                // for a live countdown.
                this.StartTimer();
            }
        }

        /// <summary>
        /// The argument is the inverse of DontShowAgain. Win back and both license cards write
        /// NotifySettings.Subscription, and offers write NotifySettings.Offers. These are the same
        /// two flags PopupPolicy.MayShow checks before showing those popup types. Load or save
        /// failures are swallowed.
        /// </summary>
        private static void SaveDontShowAgain(bool show)
        {
            try
            {
                NotifySettings n = NotifySettings.Load();
                if (WinBack || LicenseCard != null)
                    n.Subscription = show;
                else
                    n.Offers = show;
                n.Save();
            }
            catch (Exception) { }
        }
        
        public ICommand BuyNowCommand { get; private set; }
        public ICommand ClosePopupCommand { get; private set; }

        public string Title { get; }
        public string PercentText { get; }
        public string FirstYearText { get; }
        public string FirstYearPriceText { get; }
        public string RenewalText { get; }
        public string EndsInText { get; }
        public string ButtonText { get; }
        public bool ShowPrices { get; }
        public bool ShowCountdown { get; }
        /// <summary>
        /// Hides the day digits once less than one full day remains or the offer is over.
        /// </summary>
        public bool ShowDays { get { return !Count.Over && Count.Days > 0; } }

        /// <summary>Checked turns the matching notification setting (Offers or Subscription) off</summary>
        public bool DontShowAgain
        {
            get { return _dontShowAgain; }
            set
            {
                // Skipping an unchanged value avoids a settings write each time the binding echoes
                // the same value. The save happens before the change notification.
                if (_dontShowAgain == value) return;
                _dontShowAgain = value;
                SaveDontShowAgain(!value);
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// "D2" pads to at least two digits, so 7 shows as "07", while 123 keeps all three digits.
        /// </summary>
        public string Days { get { return Count.Days.ToString("D2"); } }
        public string Hours { get { return Count.Hours.ToString("D2"); } }
        public string Minutes { get { return Count.Minutes.ToString("D2"); } }
        public string Seconds { get { return Count.Seconds.ToString("D2"); } }

        private OfferCountdown Count
        {
            get
            {
                // Recomputed on every read from the current UTC time and an end time worked out in
                // the local time zone, so nothing is stored between ticks. Each digit property
                // calls it separately.
                if (_offer != null)
                    return OfferEngine.Countdown(OfferEngine.CountdownEndUtc(_offer, TimeZoneInfo.Local), DateTime.UtcNow);
                // Without an offer the countdown reports Over, which also keeps ShowDays false.
                return new OfferCountdown { Over = true };
            }
        }
        public bool ShowPercent { get; } = true;
        public bool ShowFeatures { get; } = true;

        private void ExecuteBuyNow()
        {
            // Uses the same priority as the constructor, so the button matches the mode the texts
            // were built for.
            if (LicenseCard != null)
            {
                OpenLicensePage();
                return;
            }
            if (WinBack)
            {
                BuyWinBack();
                return;
            }
            // With no card, no win back and no offer, the click does nothing and the window stays
            // open.
            if (_offer == null)
                return;
            try
            {
                string url = OfferEngine.CheckoutLink(_offer, AppCounting.LinkInstallId());
                url = CheckoutHandoff.Prepare(url, "offer_popup");
                ProcessUtils.StartDownloadBrowser(url, Loc.F("Updater.Common.PleaseGoTo", url), isNoAttempts: true);
            }
            catch (Exception bex) { try { OfferEngine.TrackFailed("button"); PopupTracker.Error(bex, "offer button"); } catch (Exception) { } }
            this._eventAggregator.GetEvent<CloseWindowInstantlyEvent>().Publish();
        }

        // half off win back
        private void BuyWinBack()
        {
            try
            {
                // WinBackIsOneTime picks the whole set of tags: "winback-50", "winback" and
                // "winback_popup" for the one-time deal, otherwise "expired-popup-50", "renew-50"
                // and "expired_popup".
                string url = RenewLink.HalfOffUrl(WinBackIsOneTime ? "winback-50" : "expired-popup-50");
                url = AppCounting.Purchase(url, "popup", WinBackIsOneTime ? "winback" : "renew-50");
                url = CheckoutHandoff.Prepare(url, WinBackIsOneTime ? "winback_popup" : "expired_popup");
                ProcessUtils.StartDownloadBrowser(url, Loc.F("Updater.Common.PleaseGoTo", url), isNoAttempts: true);
            }
            catch (Exception bex) { try { PopupTracker.Error(bex, "winback button"); } catch (Exception) { } }
            this._eventAggregator.GetEvent<CloseWindowInstantlyEvent>().Publish();
        }

        // subscription card: renew, or update the card when past due
        private void OpenLicensePage()
        {
            try
            {
                string key = null;
                // The activation code is optional. If reading it throws, the key stays null and
                // the URL is still built.
                try { key = new SubscriptionUtils().getActivationCode(); }
                catch (Exception) { }
                bool pastDue = LicenseCard == "pastdue";
                // Past due maps to UpdateCard with PastDueProvider and authComplete true. Renew
                // maps to RenewSubscription with BillingProvider.None and authComplete false.
                string url = ProEnded.ButtonUrl(pastDue ? ProEndedAction.UpdateCard : ProEndedAction.RenewSubscription,
                    pastDue ? PastDueProvider : BillingProvider.None, authComplete: pastDue, activationCode: key);
                // Only the renew URL goes through CheckoutHandoff.Prepare. A null URL opens
                // nothing, but the window still closes.
                if (url != null && !pastDue)
                    url = CheckoutHandoff.Prepare(url, "renew_popup");
                if (url != null)
                    ProcessUtils.StartDownloadBrowser(url, Loc.F("Updater.Common.PleaseGoTo", url), isNoAttempts: true);
            }
            catch (Exception lex)
            {
                try { PopupTracker.Error(lex, "license card button"); } catch (Exception) { }
            }
            this._eventAggregator.GetEvent<CloseWindowInstantlyEvent>().Publish();
        }

        // short medium date in the current language, no weekday
        private static string MediumDate(DateTime d)
        {
            // Removes the weekday and the commas and spaces around it from the culture's long date
            // pattern, then shortens month names. For example, "dddd, MMMM d, yyyy" becomes " MMMM
            // d, yyyy", is trimmed, and ends as "MMM d, yyyy". A pattern like "dddd d MMMM yyyy"
            // ends as "d MMM yyyy".
            return d.ToString(System.Text.RegularExpressions.Regex
                .Replace(Loc.Culture.DateTimeFormat.LongDatePattern, @"\s*,?\s*dddd\s*,?\s*", " ")
                .Trim().Replace("MMMM", "MMM"), Loc.Culture);
        }

        private void StartTimer()
        {
            // A DispatcherTimer ticks on the UI thread, so the property change notifications reach
            // the bindings on the thread that owns them.
            this._timer = new DispatcherTimer();
            this._timer.Interval = TimeSpan.FromSeconds(1);

            this._timer.Tick += (s, e) =>
            {
                this.RaisePropertyChanged("Days");
                this.RaisePropertyChanged("Hours");
                this.RaisePropertyChanged("Minutes");
                this.RaisePropertyChanged("Seconds");
                this.RaisePropertyChanged("ShowDays");
                // When the countdown is over, the timer stops before publishing, so
                // CloseWindowEvent is sent once. This path uses the regular close event, not the
                // instant one the buttons use.
                if (this.Count.Over)
                {
                    this._timer.Stop();
                    this._eventAggregator.GetEvent<CloseWindowEvent>().Publish();
                }
            };
            this._timer.Start();
        }
    }
}
