/*
 * One-time offer popup: shows the discount from the launch parameters, and its buy command opens
 * the offer link and then closes the main window.
 */
using Prism.Commands;
using Prism.Mvvm;
using Services.Definitions;
using System.Windows;
using System.Windows.Input;
using FennoLin.Utils;

namespace EvlaNex.ViewModels
{
    public class OneTimeOfferPopupViewModel : BindableBase
    {
        private string _discount;

        public OneTimeOfferPopupViewModel()
        {
            Discount = App.APP_PARAMS.Discount;
            BuyNowCommand = new DelegateCommand(ExecuteBuyNow);
        }

        public string Discount
        {
            get { return _discount; }
            // This setter raises no change notification.
            set { _discount = value; }
        }

        public ICommand BuyNowCommand { get; private set; }

        void ExecuteBuyNow()
        {
            // "33%" picks OneTimeOffer25, and any other value, null included, picks
            // OneTimeOffer50. The source tag uses the first two characters, so "50%" appends
            // "?src=one-time-offer-50".
            var url = Discount == "33%" ? Constants.OneTimeOffer25 : Constants.OneTimeOffer50;
            // without --discount the link carries no source
            if (!string.IsNullOrEmpty(Discount))
                url += "?src=one-time-offer-" + Discount.Substring(0, 2);
            ProcessUtils.StartDownloadBrowser(url, "Please go to " + url);
            Application.Current.MainWindow.Close();
        }
    }
}
