/*
 * Lets the scan-finished popup bring the main shell forward with its scan tab shown.
 */
using Prism.Commands;
using Prism.Mvvm;
using FennoLin.Interfaces.ViewModels;

namespace FennoLin.ViewModels
{
    public class ScannFinishedPopupViewModel : BindableBase
    {

        private IShellViewModel _shellViewModel;

        public ScannFinishedPopupViewModel(IShellViewModel shellViewModel)
        {
            _shellViewModel = shellViewModel;
        }
        
        private DelegateCommand _showScanTabCommand;
        /// <summary>
        /// Created on first read and cached; CanExecute always returns true. Executing sets
        /// WindowActivated and then IsScanTabSelected on the shared shell view model.
        /// </summary>
        public System.Windows.Input.ICommand ShowScanTabCommand
        {
            get
            {
                return _showScanTabCommand ?? (_showScanTabCommand =
                           new DelegateCommand(ExecuteShowScanTabCommand, CanExecuteShowScanTabCommand));
            }
        }

        private void ExecuteShowScanTabCommand()
        {
            _shellViewModel.WindowActivated = true;
            _shellViewModel.IsScanTabSelected = true;
        }

        private bool CanExecuteShowScanTabCommand()
        {
            return true;
        }
    }
}
