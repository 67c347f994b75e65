/*
 * Base view model for reminder popups: its commands launch the main program next to this
 * executable or shut this one down, and cancelling turns reminders off through IReminderService.
 * Launch arguments carry _popupSourceService.SourcePopup, which a subclass can set in its
 * constructor, so the main program learns which popup sent the user.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using Services;
using Services.Definitions;
using Services.Utils;
using System.Windows;
using EvlaNex.Models;
using Services.Interfaces;

namespace EvlaNex.ViewModels
{
    class ReminderViewModel : BindableBase
    {
        #region Properties 
        private readonly IReminderService _reminderService;
        private readonly IPopupSourceService _popupSourceService;
        protected readonly ILog _logger;

        public ICommand OpenMainAppCommand { get; private set; }
        public ICommand CancelReminderCommand { get; private set; }
        public ICommand StartScanCommand { get; private set; }
        public ICommand CloseCommand { get; private set; }
        #endregion



        public ReminderViewModel(IReminderService reminderService, ILog logger, IPopupSourceService popupSourceService)
        {
            _reminderService = reminderService;
            _popupSourceService = popupSourceService;
            _logger = logger;

            OpenMainAppCommand = new DelegateCommand(OpenMainApp);
            // Typed with a nullable ReminderTypes so a view that binds no command parameter passes
            // null.
            CancelReminderCommand = new DelegateCommand<ReminderTypes?>(CancelReminder);
            StartScanCommand = new DelegateCommand(StartScan);
            CloseCommand = new DelegateCommand(() =>
            {
                Application.Current.Shutdown();
            });
        }


        private void OpenMainApp()
        {
            try
            {
                // Example: with SourcePopup renew-popup the arguments are --popup renew-popup.
                Process.Start(FileUtils.GetPathOfFileInSameDirectory(Constants.FennoLinAppFileName), "--popup " + _popupSourceService.SourcePopup);
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
            catch (System.Exception)
            {
                throw;
            }
            // Reached also when launching failed with Win32Exception, so the window closes either
            // way; any other exception is rethrown and the window stays open.
            Application.Current.MainWindow.Close();
        }


        private void StartScan()
        {
            // Example: source renew-popup and count 3 give /startscan --popup renew-popup
            // --scannotificationcount 3 --scan-all.
            var startInfo = new ProcessStartInfo(FileUtils.GetPathOfFileInSameDirectory(Constants.FennoLinAppFileName), $"/startscan --popup {_popupSourceService.SourcePopup} --scannotificationcount {_popupSourceService.ScanNotificationCount} --scan-all");
            
            try
            {
                Process.Start(startInfo);
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
            catch (System.Exception)
            {
                throw;
            }

            // Shuts the whole application down, not only the window, and does so even when the
            // launch hit a Win32Exception.
            Application.Current.Shutdown();
        }


        private void CancelReminder(ReminderTypes? reminderType)
        {
            TurnOffReminders(reminderType);
            // Not reached when TurnOffReminders throws, so an unexpected reminder type leaves the
            // window open.
            Application.Current.MainWindow.Close();
        }

        /// <summary>
        /// Turns the popup reminders off, and the register reminder too when the view names it; a
        /// view that sends no type (the renew reminder) turns off the popup reminders only.
        /// </summary>
        internal void TurnOffReminders(ReminderTypes? reminderType)
        {
            // Runs before the type check, so popup reminders are off even when the exception below
            // is thrown.
            _reminderService.DisablePopupReminders();

            if (reminderType == ReminderTypes.UnregisteredProduct)
            {
                _reminderService.DisableUnregisteredProductReminder();
            }
            else if (reminderType != null)
            {
                throw new Exception($"Unexpected reminder type {reminderType.Value}");
            }
        }
    }
}
