/*
 * Asks for activation before a Pro-only action: a licensed copy goes ahead at once; otherwise the
 * activation popup is raised and the action goes ahead only if the copy is licensed when the popup
 * closes. The reminders then follow the registration state.
 */
using System;
using Prism.Interactivity.InteractionRequest;
using Prism.Mvvm;
using Services;
using Services.Definitions;
using Services.Interfaces;

namespace FennoLin.ViewModels
{
    public class ActivateProductViewModel : BindableBase
    {
        private readonly IReminderService _reminderService;

        public ActivateProductViewModel(IReminderService reminderService)
        {
            _reminderService = reminderService;
            ShowActivationRequest = new InteractionRequest<INotification>();
        }

        public InteractionRequest<INotification> ShowActivationRequest { get; }

        public bool AskUserToRegisterProductIfNotRegistered()
        {
            if (IsRegistered())
                return true;

            bool registered = false;
            ShowActivationRequest.Raise(new Notification { Title = "Activate " + Constants.FennoLinAppName },
                n =>
                {
                    registered = IsRegistered();
                    try { _reminderService?.UpdateRemindersByProductRegistrationStatus(); } catch (Exception) { }
                });
            return registered;
        }

        private static bool IsRegistered()
        {
            return new SubscriptionUtils().getRegistrationStatus(String.Empty, false) == RegistrationResponseTypes.RegisteredPaid;
        }
    }
}
