/*
 * Exposes a single, lazily created Verify command whose CanExecute always returns true and whose
 * Execute does nothing beyond repeating that check.
 */
using System;
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using FennoLin.Interfaces.ViewModels;

namespace FennoLin.ViewModels
{
    class RegistryDefragmentViewModel : BindableBase, IRegistryDefragmentViewModel
    {
        #region Commands

        private DelegateCommand _verifyCmd;

        #endregion



        public RegistryDefragmentViewModel()
        {
           
        }

        #region Commands X 2

        public ICommand VerifyCmd
        {
            get
            {
                // The command is created on first access and cached, so every binding gets the
                // same DelegateCommand instance.
                return _verifyCmd ?? (_verifyCmd=new DelegateCommand(ExecuteVerify, CanExecuteVerify));
            }
        }

        private void ExecuteVerify()
        {
            if(!CanExecuteVerify())
                throw new InvalidOperationException();
        }

        private bool CanExecuteVerify()
        {
            return true;
        }

        #endregion
    }
}
