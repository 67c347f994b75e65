/*
 * Tuneup result popup. It shows the fragment count from the launch parameters, starts a tuneup in
 * the FennoLinAppFileName executable with "/tuneup --tuneupresult", and switches the tuneup
 * analyze reminder. DisablePopup is the inverse of the "IsTuneupNotificationEnabled" registry
 * setting, and the toggle keeps the reminder service and that setting in step.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using EvlaNex.Events;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Services;
using Services.Definitions;
using Services.Interfaces;
using Services.Models;
using Services.Utils;
using FennoLin.Utils;

namespace EvlaNex.ViewModels
{
    public class AutoTuneupResultViewModel : BindableBase
    {

        IReminderService _reminderService;

        bool _disablePopup;

        public AutoTuneupResultViewModel(IReminderService reminderService)
        {
            Fragments = App.APP_PARAMS.Fragments;
            _reminderService = reminderService;

            // The reminder is disabled first and re-enabled only when the setting (default true)
            // is on, so after construction its state matches the setting.
            _reminderService.DisableTunupAnalyzeReminder();
            DisablePopup = !RegistryUtils.GetRegistrySettingValue<bool>("IsTuneupNotificationEnabled", true);
            if (!DisablePopup)
            {
                _reminderService.EnableTunupAnalyzeReminder();
            }
        }

        /// <summary>
        /// Set once in the constructor; as a plain auto-property it raises no change notification.
        /// </summary>
        public int Fragments
        {
            get;
            set;
        }

        public bool DisablePopup
        {
            get { return _disablePopup; }
            set { SetProperty(ref _disablePopup, value); }
        }

        private DelegateCommand _startTuneupCommand;

        public ICommand StartTuneupCommand
        {
            get
            {
                return _startTuneupCommand ?? (_startTuneupCommand = new DelegateCommand(ExecuteStartTuneupCommand, CanExecuteStartTuneupCommand));
            }
        }

        private void ExecuteStartTuneupCommand()
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo(FileUtils.GetPathOfFileInSameDirectory(Constants.FennoLinAppFileName), "/tuneup --tuneupresult");
            try
            {
                System.Diagnostics.Process.Start(startInfo);
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
            catch (Exception)
            {
                // Only a Win32Exception is ignored; any other launch failure propagates and skips
                // the shutdown.
                throw;
            }
            
            System.Windows.Application.Current.Shutdown();
        }

        private bool CanExecuteStartTuneupCommand()
        {
            return true;
        }

        private DelegateCommand _toggleScheduledTask;

        public ICommand ToggleScheduledTask
        {
            get
            {
                return _toggleScheduledTask ?? (_toggleScheduledTask = new DelegateCommand(ExecuteToggleScheduledTask, CanExecuteToggleScheduledTask));
            }
        }

        /// <summary>
        /// Reads DisablePopup at call time: true disables the reminder and stores false, false
        /// enables it and stores true. The stored setting therefore always ends as the inverse of
        /// DisablePopup.
        /// </summary>
        private void ExecuteToggleScheduledTask()
        {
            if (this.DisablePopup)
            {
                _reminderService.DisableTunupAnalyzeReminder();
                RegistryUtils.SetRegistrySettingValue("IsTuneupNotificationEnabled", false);
            }
            else
            {
                _reminderService.EnableTunupAnalyzeReminder();
                RegistryUtils.SetRegistrySettingValue("IsTuneupNotificationEnabled", true);
            }
        }

        private bool CanExecuteToggleScheduledTask()
        {
            return true;
        }
    }
}
