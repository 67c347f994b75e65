/*
 * Backs a popup offering file shredding. The start command launches the main app executable from
 * the same directory with /popupshrd and then shuts this application down. The close command
 * publishes CloseWindowInstantlyEvent.
 */
using Services;
using System.Windows;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Input;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using EvlaNex.Events;
using Services.Utils;
using Services.Definitions;

namespace EvlaNex.ViewModels
{

    public class ShreddingPopupViewModel : BindableBase
    {
        private readonly IEventAggregator _eventAggregator;
        public ICommand StartShreddingCommand { get; private set; }

        public ICommand ClosePopupCommand { get; private set; }

        public ShreddingPopupViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            ClosePopupCommand = new DelegateCommand(() => _eventAggregator.GetEvent<CloseWindowInstantlyEvent>().Publish());
            StartShreddingCommand = new DelegateCommand(ExecuteStartShredding, CanExecuteStartShredding);
        }

        private bool CanExecuteStartShredding()
        {
            // The start command is never disabled.
            return true;
        }

        private void ExecuteStartShredding()
        {
            var psiFennolin = new ProcessStartInfo(FileUtils.GetPathOfFileInSameDirectory(Constants.FennoLinAppFileName), "/popupshrd");

            try
            {
                Process.Start(psiFennolin);
            }
            catch (Win32Exception) { /* the user didn't allow privilege elevation */ }
            catch (Exception) { throw; }

            // Runs after the process starts or after elevation is declined; any other start
            // failure is rethrown and skips the shutdown.
            Application.Current.Shutdown();
        }
    }
}
