/*
 * Expired-subscription popup built on ReminderViewModel: it loads the expiry date and repair
 * statistics, tags base-class launches with renew-popup, and adds a buy-now command that opens a
 * renewal link in the browser and closes the window.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Prism.Commands;
using Services;
using Services.Definitions;
using Services.Interfaces;
using FennoLin.Utils;

namespace EvlaNex.ViewModels
{
    class SubscriptionExpiredPopupViewModel : ReminderViewModel
    {
        private IAppUpdateEngine _appUpdateEngine;

        public RepairStatisticsViewModel Statistics { get; private set; }
        public DateTime ProductSubscriptionExpiryDate { get; private set; }


        public ICommand BuyNowCommand { get; private set; }


        public SubscriptionExpiredPopupViewModel(IReminderService reminderService, ILog logger, IPopupSourceService popupSourceService, IAppUpdateEngine appUpdateEngine) :
            base(reminderService, logger, popupSourceService)
        {
            SubscriptionUtils sub = new SubscriptionUtils();
            // The single-argument DateTime constructor takes the returned number as a tick count.
            ProductSubscriptionExpiryDate = new DateTime(sub.getExpirationDate("SerialExpiryDate"));


            // "Scan now" and "Open" tell the main program where they came from
            popupSourceService.SourcePopup = "renew-popup";

            Statistics = new RepairStatisticsViewModel(logger);
            _appUpdateEngine = appUpdateEngine;

            BuyNowCommand = new DelegateCommand(() =>
            {
                ExecuteBuyNow(new UsageStatisticsUtils(logger));
            });
        }


        private void ExecuteBuyNow(UsageStatisticsUtils usageStatisticsUtils)
        {
            _logger.Debug("Launching " + GetRenewSubscriptionUrl(usageStatisticsUtils));

			var url = GetRenewSubscriptionUrl(usageStatisticsUtils);
			ProcessUtils.StartDownloadBrowser(url, "Please go to " + url, true);
            // Closes the popup right after handing the URL to the browser launcher.
            Application.Current.MainWindow.Close();
        }

        private string GetRenewSubscriptionUrl(UsageStatisticsUtils usageStatisticsUtils)
        {
            if (Statistics.HasData)
            {
                // Example: 12 registry errors, 3 spyware, 40 cookies and a size of 5242880 give
                // 12;3;40;5, which is UTF-8 encoded, then Base64 encoded and sent as p0.
                var enc_1252 = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"{Statistics.RegistryErrorCount};{Statistics.SpywareCount};{Statistics.TrackingCookieCount};{Statistics.WindowsBloatwareSize / (1024*1024)}"));
                return Constants.RenewSubcriptionWithStatsUrl + "?src=renew-popup&p0=" + enc_1252;
            }
            // Without statistics the link carries a fixed dtls=no-stats marker instead of p0.
            return Constants.RenewSubcriptionNoStatsUrl + "?src=renew-popup&dtls=no-stats";
        }
    }
}
