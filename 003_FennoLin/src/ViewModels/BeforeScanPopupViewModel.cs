/*
 * Lets the user close browsers that are open before a scan, and drops the fixes tied to any
 * browser left running. The constructor asks ProcessUtils for the open browsers relevant to the
 * given errors and wraps each in an OpenBrowserViewModel. The command closes the ones marked
 * ShouldClose on a worker thread. It then clears ShouldFix on the items of errors matching each
 * browser still open, and finally invokes CloseAction, which is assigned from outside the class.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using Services.Models;
using FennoLin.Utils;

namespace FennoLin.ViewModels
{
    public class BeforeScanPopupViewModel : BindableBase
    {
        private readonly ProcessUtils _processUtils;
        /// <summary>
        /// The same error collection that is passed to GetOpenBrowsers; the ShouldFix flags of its
        /// items are changed in place.
        /// </summary>
        private readonly IEnumerable<ErrorModel> _errors;
        private bool _closingInProgress;

        public bool ClosingInProgress
        {
            get
            {
                return _closingInProgress;
            }

            set
            {
                SetProperty(ref _closingInProgress, value);
            }
        }

        public List<OpenBrowserViewModel> OpenBrowsers { get; set; }

        public BeforeScanPopupViewModel(IEnumerable<ErrorModel> errors)
        {
            _errors = errors;
            _processUtils = new ProcessUtils();
            OpenBrowsers = _processUtils.GetOpenBrowsers(_errors).Select(b => new OpenBrowserViewModel(b)).ToList();
        }

        private DelegateCommand<bool?> _closeBrowsersCommand;
        public ICommand HandleOpenBrowsersCommand
        {
            get
            {
                return _closeBrowsersCommand ?? (_closeBrowsersCommand =
                           new DelegateCommand<bool?>(ExecuteHandleOpenBrowsersCommand, CanExecuteCloseBrowsersCommand));
            }
        }

        private async void ExecuteHandleOpenBrowsersCommand(bool? closeBrowsers)
        {

            // True closes the browsers the user left ticked; false skips closing, so every listed
            // browser counts as still open in the loop below.
            if (closeBrowsers.Value)
            {
                ClosingInProgress = true;
                // Closing runs off the UI thread while ClosingInProgress is true; the 500 ms pause
                // comes after the close calls and before the flag is cleared.
                await Task.Run(() =>
                {
                    foreach (var browser in OpenBrowsers)
                    {
                        if (!browser.ShouldClose) continue;
                        _processUtils.CloseWebBrowserProcess(browser.ProcessName);
                        browser.IsClosed = true;
                    }
                    Thread.Sleep(500);
                });
                ClosingInProgress = false;
            }

            foreach (var browser in OpenBrowsers)
            {
                // Only a browser that is both ticked and closed is skipped. For example, an
                // unticked browser stops the items of its matching errors from being fixed.
                if (browser.ShouldClose && browser.IsClosed) continue;
                // The error type name is lowercased before Contains, which is case-sensitive, so
                // MachineErrorTypeName has to be lowercase to match.
                foreach (var error in _errors.Where(e => e.MachineErrorType.ToString().ToLower().Contains(browser.MachineErrorTypeName)).ToList())
                {
                    foreach (var item in error.Items)
                    {
                        item.ShouldFix = false;
                    }
                }
            }

            if (CloseAction != null)
            {
                CloseAction();
            }
        }

        private bool CanExecuteCloseBrowsersCommand(bool? closeBrowsers)
        {
            return true;
        }

        public System.Action CloseAction { get; internal set; }
    }
}
