/*
 * Backs a New Year offer popup with no countdown. Buy now opens the discount page with a fixed
 * newyear-popup source tag and then publishes CloseWindowInstantlyEvent, the same event the close
 * command publishes, so both buttons close the popup the same way.
 */
using FennoLin.Utils;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using System.Windows.Input;
using EvlaNex.Events;
using Services;

namespace EvlaNex.ViewModels
{

    public class PopupNewYearViewModel : BindableBase
    {
        private readonly IEventAggregator _eventAggregator;
        public ICommand BuyNowCommand { get; private set; }

        public ICommand ClosePopupCommand { get; private set; }

        public PopupNewYearViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            BuyNowCommand = new DelegateCommand(ExecuteBuyNow);
            ClosePopupCommand = new DelegateCommand(() => _eventAggregator.GetEvent<CloseWindowInstantlyEvent>().Publish());
        }

        private void ExecuteBuyNow()
        {
            string url = "https://www.vendorsite.example/discount/?src=newyear-popup";
            ProcessUtils.StartDownloadBrowser(url, $"Please go to {url}", true);
            _eventAggregator.GetEvent<CloseWindowInstantlyEvent>().Publish();
        }
    }
}
