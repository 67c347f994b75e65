/*
 * Backs the subscription-expired popup offering a discount. The subscribe command opens the
 * renewal offer page tagged with the subscription-expired source and closes the main window
 * directly. The close command publishes CloseWindowInstantlyEvent.
 */
using Services;
using System.Windows;
using FennoLin.Utils;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using System.Windows.Input;
using EvlaNex.Events;

namespace EvlaNex.ViewModels
{
    public class SubscriptionExpiredDiscountPopupViewModel : BindableBase
    {
        private readonly IEventAggregator _eventAggregator;

        public ICommand ClosePopupCommand { get; private set; }

        public ICommand SubscribeNowCommand { get; private set; }

        public SubscriptionExpiredDiscountPopupViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            ClosePopupCommand = new DelegateCommand(() => _eventAggregator.GetEvent<CloseWindowInstantlyEvent>().Publish());
            SubscribeNowCommand = new DelegateCommand(ExecuteSubscribeNow);
        }

        private void ExecuteSubscribeNow()
        {
            string url = "https://www.vendorsite.example/update-offer/?src=subscription-expired";
            ProcessUtils.StartDownloadBrowser(url, $"Please go to {url}", true);
            // Closes the main window directly rather than publishing an event, so this path does
            // not depend on a subscriber to the close events.
            Application.Current.MainWindow.Close();
        }
    }
}
