/*
 * The register (activation) page: the code typed or pasted is handed to the licence check in
 * SubscriptionUtils, which asks the registration server. Only the server's licensed answer turns
 * the copy Pro (the shell, settings and scan engine then show it and the reminders follow); any
 * other answer leaves the copy Free and LastResult tells which failure it was.
 */
using System;
using System.Windows.Input;
using FennoLin.Interfaces;
using FennoLin.Interfaces.ViewModels;
using Microsoft.Practices.ServiceLocation;
using Prism.Commands;
using Prism.Mvvm;
using Services;
using Services.Definitions;
using Services.Interfaces;

namespace FennoLin.ViewModels
{
    public class RegisterViewModel : BindableBase, IRegisterViewModel
    {
        public const string InvalidCodeResult = "Invalid Activation Code!";
        public const string ExpiredResult = "License expired!";
        public const string CodeUsedResult = "Code already used!";
        public static readonly string ServerBusyResult = "Can't reach " + Constants.FennoLinAppName + "'s server right now.";
        public static readonly string OfflineResult = Constants.FennoLinAppName + " is unable to thoroughly verify your activation code right now. Please check your Internet connection and try again.";

        private readonly ILog _logger;
        private readonly IInteractionService _interactionService;
        private readonly IReminderService _reminderService;
        private string _activationCode;
        private bool _isActivated;
        private bool _isBusy;

        public RegisterViewModel(ILog logger, IInteractionService interactionService, IReminderService reminderService)
        {
            _logger = logger;
            _interactionService = interactionService;
            _reminderService = reminderService;
            try
            {
                IsActivated = new SubscriptionUtils().getRegistrationStatus(String.Empty, false) == RegistrationResponseTypes.RegisteredPaid;
            }
            catch (Exception e)
            {
                _logger?.Error("[RegisterViewModel] registration status", e);
            }
            _registerCommand = new DelegateCommand(Register, () => !IsBusy);
        }

        public string ActivationCode
        {
            get { return _activationCode; }
            set { SetProperty(ref _activationCode, value); }
        }

        public bool IsActivated
        {
            get { return _isActivated; }
            private set { SetProperty(ref _isActivated, value); }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            private set
            {
                SetProperty(ref _isBusy, value);
                _registerCommand?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>When set, the result is only kept in LastResult; the caller shows it.</summary>
        public bool QuietResult { get; set; }

        /// <summary>The last attempt's outcome: the success message, or one of the failure results above.</summary>
        public string LastResult { get; private set; }

        private readonly DelegateCommand _registerCommand;
        public ICommand RegisterTabButtonClick { get { return _registerCommand; } }

        private void Register()
        {
            IsBusy = true;
            try
            {
                string code = (ActivationCode ?? "").Trim();
                var subscription = new SubscriptionUtils();
                string answer = subscription.doRegistration(code);
                if (code.Length == 0)
                    LastResult = answer;
                else
                    LastResult = ResultOf(subscription, code, answer);
                _logger?.Info("[RegisterViewModel] activation: " + LastResult);
            }
            catch (Exception e)
            {
                _logger?.Error("[RegisterViewModel] activation", e);
                LastResult = OfflineResult;
            }
            finally
            {
                IsBusy = false;
            }
            if (!QuietResult)
                _interactionService?.ShowAlertAsync(LastResult, Constants.FennoLinAppName);
        }

        /// <summary>
        /// Reads the answer doRegistration recorded for the code: licensed makes the copy Pro,
        /// everything else names the failure.
        /// </summary>
        private string ResultOf(SubscriptionUtils subscription, string code, string answer)
        {
            var status = subscription.getRegistrationStatus(code, false);
            if (status == RegistrationResponseTypes.RegisteredPaid)
            {
                OnActivated();
                return answer;
            }
            if (subscription.LastAnswerServerBusy)
                return ServerBusyResult;
            if (subscription.GetSeatsFullSince() != null && subscription.getActivationCode() == code)
                return CodeUsedResult;
            if (status == RegistrationResponseTypes.Expired)
                return ExpiredResult;
            if (answer != null && answer.StartsWith("The registration server could not be reached", StringComparison.Ordinal))
                return OfflineResult;
            return InvalidCodeResult;
        }

        private void OnActivated()
        {
            IsActivated = true;
            try { _reminderService?.UpdateRemindersByProductRegistrationStatus(); }
            catch (Exception e) { _logger?.Error("[RegisterViewModel] reminders", e); }
            try
            {
                var shell = ServiceLocator.Current.GetInstance<IShellViewModel>();
                shell.IsRegisterButtonVisible = false;
                if (shell is ShellViewModel shellViewModel)
                    shellViewModel.IsActivated = true;
                if (shell.SettingsVM != null)
                    shell.SettingsVM.IsActivated = true;
                if (shell.ScanRepairVM != null)
                    shell.ScanRepairVM.IsActivated = true;
            }
            catch (Exception e)
            {
                _logger?.Error("[RegisterViewModel] shell update", e);
            }
            Services.Utils.ActivationEvents.RaiseProActivated();
        }
    }
}
