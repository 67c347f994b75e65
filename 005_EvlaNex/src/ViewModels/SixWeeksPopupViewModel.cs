/*
 * Backs a reminder popup built on ReminderViewModel, which receives the reminder, logging and
 * popup-source services, with a one-hour countdown from construction. A one-second DispatcherTimer
 * re-announces Hours, Minutes and Seconds, which are computed from the clock on each read. On
 * expiry the timer stops and publishes CloseWindowEvent. The discount command opens the offer page
 * tagged with the time left and closes the main window directly; the close command goes through
 * CloseWindowInstantlyEvent.
 */
using Services;
using System.Windows;
using System;
using FennoLin.Utils;
using System.Windows.Input;
using Prism.Commands;
using Prism.Events;
using EvlaNex.Events;
using System.Windows.Threading;
using Services.Interfaces;

namespace EvlaNex.ViewModels
{
    class SixWeeksPopupViewModel : ReminderViewModel
    {
        private readonly IEventAggregator _eventAggregator;
        private DateTime _endTime;
        private DispatcherTimer _timer;

        public ICommand ClosePopupCommand {get; private set;}

        public ICommand ToggleSixWeeksNotification {get; private set;}

        public ICommand GetDiscountCommand {get; private set;}

        public string Hours
        {
            get
            {
                // Hours component padded to two digits; with under an hour left it reads "00"
                // throughout.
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

        private TimeSpan TimeLeft
        {
            get
            {
                // Recomputed on every read, so the three display parts and the tracking value
                // agree with the current time.
                return _endTime - DateTime.Now;
            }
        }

        public SixWeeksPopupViewModel(IReminderService reminderService, ILog logger, IPopupSourceService popupSourceService, IEventAggregator eventAggregator) 
            : base(reminderService, logger, popupSourceService)
        {
            _eventAggregator = eventAggregator;
            ClosePopupCommand = new DelegateCommand(ExecuteClosePopupCommand);
            ToggleSixWeeksNotification = new DelegateCommand(ExecuteToggleSixWeeksNotification);
            GetDiscountCommand = new DelegateCommand(ExecuteGetDiscountCommand);
            // Just under one hour remains by the first read, so the display starts at 00:59 and
            // counts down, for example to 00:42:07.
            _endTime = DateTime.Now.AddHours(1).AddMinutes(0); 
            StartTimer();
        }

        private void ExecuteGetDiscountCommand()
        {
            string url = "https://www.vendorsite.example/special-offer/";
            // With 42 min 7 s left the c parameter is 004207.
            string urlWithTrackingParameters = $"{url}?src=72hours-popup&c={Hours}{Minutes}{Seconds}";
            ProcessUtils.StartDownloadBrowser(urlWithTrackingParameters, $"Please go to {urlWithTrackingParameters}", true);
            // Closes the main window itself instead of publishing an event, unlike the close
            // command.
            Application.Current.MainWindow.Close();
        }

        private void ExecuteToggleSixWeeksNotification()
        {
        }

        private void ExecuteClosePopupCommand()
        {
            _eventAggregator.GetEvent<CloseWindowInstantlyEvent>().Publish();
        }

        private void StartTimer()
        {
            _timer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (s, e) =>
            {
                RaisePropertyChanged(nameof(Hours));
                RaisePropertyChanged(nameof(Minutes));
                RaisePropertyChanged(nameof(Seconds));
                // Tested after the notifications, so the final values are pushed before the timer
                // stops and CloseWindowEvent is published.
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
