/*
 * Backs a screen with one start command that launches the main program from this executable's
 * directory and then shuts this application down.
 */
using Prism.Mvvm;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Prism.Commands;
using Services;
using Services.Definitions;
using Services.Utils;

namespace EvlaNex.ViewModels
{
    class UpdatedToBelvarexViewModel : BindableBase
    {
        #region Command: StartCommand 
        private DelegateCommand _startCommand;
        public ICommand StartCommand
        {
            // Created on first read and cached; CanExecute always returns true.
            get { return _startCommand ?? (_startCommand = new DelegateCommand(ExecuteStartCommand, CanExecuteStartCommand)); }
        }


        private void ExecuteStartCommand()
        {
            var startInfo = new ProcessStartInfo(FileUtils.GetPathOfFileInSameDirectory(Constants.FennoLinAppFileName));
            try
            {
                Process.Start(startInfo);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // A Win32Exception shows its message and returns before shutdown, so the
                // application stays open for another try.
                MessageBox.Show(ex.Message);
                return;
            }
            catch (System.Exception)
            {
                throw;
            }

            Application.Current.Shutdown();
        }

        private bool CanExecuteStartCommand()
        {
            return true;
        }
        #endregion

    }
}
