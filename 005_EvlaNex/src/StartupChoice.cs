/*
 * The updater's command line: parses the switches (an unknown one is skipped) and names the popup
 * view and popup type they select; no popup switch leaves the choice to the dated popups. It also
 * picks the offer the offer card shows for --discount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommandLine;
using EvlaNex.Models;
using Services.Utils;

namespace EvlaNex
{
    internal static class StartupChoice
    {
        /// <summary>Every switch sets its property; an unknown one leaves the others as parsed.</summary>
        internal static AppStartupParams ParseArgs(string[] args)
        {
            var known = new HashSet<string>(typeof(AppStartupParams).GetProperties()
                .SelectMany(p => p.GetCustomAttributes(typeof(OptionAttribute), false).Cast<OptionAttribute>())
                .Select(o => "--" + o.LongName));
            var parsed = new AppStartupParams();
            Parser.Default.ParseArguments((args ?? new string[0])
                .Where(a => !a.StartsWith("--") || known.Contains(a)).ToArray(), parsed);
            return parsed;
        }

        /// <summary>
        /// The view class name (in EvlaNex.Views) for the switches, or null; popupType is the name the
        /// popup rules use. A popup whose own setting is off gives null with its type set: no window.
        /// </summary>
        internal static string ChooseView(AppStartupParams p, out string popupType)
        {
            string view = null;
            popupType = null;
            if (p.AppUninstalledPopup) popupType = "AppUinstalledPopup";
            else if (p.AppUninstalledCleanedPopup)
            {
                popupType = "AppUninstalledCleanedPopup";
                if (!RegistryUtils.GetRegistrySettingValue("IsUninsatllAppCleanedPopupEnabled", true, true))
                    return null;
            }
            else if (p.ShowNewServicesPopup) popupType = "ServiceInstalledPopup";
            else if (p.SmartScanResult) { popupType = "SmartScanResult"; view = "SmartScanResultView"; }
            else if (p.ShowFreeWeeklyScanReminder) popupType = "FreeWeeklyScanPopup";
            else if (p.ShowSubscriptionExpiredReminder) popupType = "SubscriptionExpiredPopup";
            else if (p.AutoScanReminderOption) popupType = "AutoScanReminder";
            else if (p.ShowUnregisteredProductReminder) { popupType = "RegisterReminder"; view = "ReminderView"; }
            else if (p.AutoTuneupReminderOption) popupType = "AutoTuneupReminder";
            else if (p.AutoTunupeAnalyze) popupType = "AutoTuneupResult";
            else if (p.WinBack) { popupType = "WinBackCard"; view = "OfferCardView"; }
            else if (p.OneTimeOfferPopup) popupType = "OneTimeOfferPopup";
            else if (!string.IsNullOrEmpty(p.Discount)) { popupType = "OfferCard"; view = "OfferCardView"; }
            else if (p.BlackFridayPopup) popupType = "PopupBlackFriday";
            else if (p.SummerPopup) popupType = "PopupSummer";
            else if (p.SpringPopup) popupType = "PopupSpring";
            else if (p.NewYearPopup) popupType = "PopupNewYear";
            else if (p.ShowSixWeeksPopup) popupType = "SixWeeksPopup";
            else if (p.ShowShreddingPopup) popupType = "ShreddingPopup";
            if (popupType == null)
                return null;
            return view ?? popupType + "View";
        }

        /// <summary>The offer --discount names, else the one running today; null when the offers have neither.</summary>
        internal static OfferInfo ChooseOffer(string discount)
        {
            return OfferEngine.Load().FirstOrDefault(o => o.Id != null && o.Id == discount) ?? OfferEngine.Current(DateTime.Now);
        }
    }
}
