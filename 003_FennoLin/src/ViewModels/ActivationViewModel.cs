/*
 * Holds a subject string and an activation code bound to the view, and exposes two Prism commands
 * whose enabled state is re-checked whenever ActivationCode changes. Registering is enabled only
 * for a non-empty code, while buying is always enabled. Each execute method throws
 * InvalidOperationException if it is invoked while its own predicate is false.
 */
namespace FennoLin.ViewModels
{
    #region Namespace Imports
    using FennoLin.Interfaces.ViewModels;
    using Prism.Commands;
    using Prism.Mvvm;
    using System;
    using System.Windows.Input;
    #endregion

    internal class ActivationViewModel : BindableBase, IActivationViewModel
    {
        /// <summary>
        /// Subject is set only here; its setter is private and raises no change notification.
        /// </summary>
        public ActivationViewModel(string subject)
        {
            this.Subject = subject;
        }

        private string _activationCode;
        public string Subject { get; private set; }
        public string ActivationCode
        {
            get { return _activationCode; }
            set
            {
                // SetProperty raises PropertyChanged only when the value differs, which in turn
                // makes both commands re-query CanExecute through ObservesProperty.
                SetProperty(ref _activationCode, value);
            }
        }

        private DelegateCommand _registerProductCmd;
        public ICommand RegisterProductCommand
        {
            get
            {
                // Created on first access and then cached, so every binding shares one command
                // instance.
                return _registerProductCmd
                                  ?? (_registerProductCmd = new DelegateCommand(
                    ExecuteRegisterProduct,
                    CanExecuteRegisterProduct).ObservesProperty(() => ActivationCode));
            }
        }

        void ExecuteRegisterProduct()
        {
            if (!CanExecuteRegisterProduct())
                throw new InvalidOperationException();

        }
        /// <summary>
        /// Null and "" disable the command, but a whitespace-only code such as " " enables it.
        /// </summary>
        bool CanExecuteRegisterProduct() => !string.IsNullOrEmpty(_activationCode);

        private DelegateCommand _buyProductCmd;
        public ICommand BuyProductCommand
        {
            get
            {
                return _buyProductCmd
                                  ?? (_buyProductCmd = new DelegateCommand(
                    ExecuteBuyProduct,
                    CanExecuteBuyProduct).ObservesProperty(() => ActivationCode));
            }
        }

        void ExecuteBuyProduct()
        {
            if (!CanExecuteBuyProduct())
                throw new InvalidOperationException();

        }
        bool CanExecuteBuyProduct() => true;
    }
}
