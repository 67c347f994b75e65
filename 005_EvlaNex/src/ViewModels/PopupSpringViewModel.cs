/*
 * Backs a spring offer popup with a twelve-hour countdown measured from construction. A
 * DispatcherTimer ticking every second re-announces Hours, Minutes and Seconds, which are derived
 * from the clock on each read. At zero the timer stops and CloseWindowEvent is published. Buy now
 * opens the discount page tagged spring-popup with the time left as c, then publishes
 * CloseWindowInstantlyEvent, the same event the close button uses.
 */
using FennoLin.Utils;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using System;
using System.Windows.Input;
using System.Windows.Threading;
using EvlaNex.Events;
using System.Windows;
using Services;

namespace EvlaNex.ViewModels
{

    public class PopupSpringViewModel : BindableBase
    {
        private readonly IEventAggregator _eventAggregator;
        public ICommand BuyNowCommand { get; private set; }

        public ICommand ClosePopupCommand { get; private set; }

        private DateTime _endTime;
        private DispatcherTimer _timer;

        public string Hours
        {
            get
            {
                // Hours component padded by "D2". With at most twelve hours left it reads between
                // "00" and "12", so 3 hours shows as "03".
                return TimeLeft.Hours.ToString("D2");
            }
        }

        public string Minutes
        {
            get
            {
                return TimeLeft.Minutes.ToString("D2");
            }
        }

        public string Seconds
        {
            get
            {
                return TimeLeft.Seconds.ToString("D2");
            }
        }

        /// <summary>
        /// No stored state beyond _endTime: every read subtracts the current time, so all three
        /// display properties stay in step.
        /// </summary>
        private TimeSpan TimeLeft
        {
            get
            {
                return _endTime - DateTime.Now;
            }
        }

        public PopupSpringViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            BuyNowCommand = new DelegateCommand(ExecuteBuyNow);
            ClosePopupCommand = new DelegateCommand(() => _eventAggregator.GetEvent<CloseWindowInstantlyEvent>().Publish());
            // The end is fixed relative to construction, so creating the popup again restarts the
            // twelve hours.
            _endTime = DateTime.Now.AddHours(12).AddMinutes(0).AddSeconds(0); ;
            StartTimer();
        }

        private void ExecuteBuyNow()
        {
            string url = "https://www.vendorsite.example/discount/";
            // The two-digit parts are concatenated, so 2 h 30 min 5 s left gives c=023005.
            string urlWithTrackingParameters = $"{url}?src=spring-popup&c={Hours}{Minutes}{Seconds}";
            ProcessUtils.StartDownloadBrowser(urlWithTrackingParameters, $"Please go to {urlWithTrackingParameters}", true);
            _eventAggregator.GetEvent<CloseWindowInstantlyEvent>().Publish();
        }

        private void StartTimer()
        {
            _timer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(1) };
            // Runs on the dispatcher of the constructing thread, where the notifications reach the
            // bindings.
            _timer.Tick += (s, e) =>
            {
                RaisePropertyChanged(nameof(Hours));
                RaisePropertyChanged(nameof(Minutes));
                RaisePropertyChanged(nameof(Seconds));
                // The stop comes first so no further tick repeats the close. Expiry uses
                // CloseWindowEvent, not the instant close used by the buttons.
                if (TimeLeft <= TimeSpan.Zero)
                {
                    _timer.Stop();
                    _eventAggregator.GetEvent<CloseWindowEvent>().Publish();
                }
            };
            _timer.Start();
        }


    }
}
