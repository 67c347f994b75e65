/*
 * Reminder popup whose one command launches the FennoLinAppFileName executable with "/tuneup" and
 * then shuts this application down.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using EvlaNex.Events;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Services.Definitions;
using Services.Interfaces;
using Services.Models;
using Services.Reporsitories;
using Services.Utils;
using FennoLin.Utils;

namespace EvlaNex.ViewModels
{
    public class AutoTuneupReminderViewModel : BindableBase
    {

        private DelegateCommand _startTuneupCommand;

        public ICommand StartTuneupCommand
        {
            get
            {
                // The command is created on first read and reused afterwards, and its can-execute
                // check always returns true.
                return _startTuneupCommand ?? (_startTuneupCommand = new DelegateCommand(ExecuteStartTuneupCommand, CanExecuteStartTuneupCommand));
            }
        }

        private void ExecuteStartTuneupCommand()
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo(FileUtils.GetPathOfFileInSameDirectory(Constants.FennoLinAppFileName), "/tuneup");
            try
            {
                System.Diagnostics.Process.Start(startInfo);
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
            catch (Exception)
            {
                // A Win32Exception from the launch is ignored and shutdown still follows; any
                // other exception is rethrown, which skips the shutdown.
                throw;
            }

            System.Windows.Application.Current.Shutdown();
        }

        private bool CanExecuteStartTuneupCommand()
        {
            return true;
        }
    }
}
