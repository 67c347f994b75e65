/*
 * Prism notification carrying activation data: anyone can set the code, while the reason and the
 * buy and register commands can be set only within this assembly.
 */
using Prism.Commands;
using Prism.Interactivity.InteractionRequest;

namespace FennoLin.Interactions
{
    public class SendActivationNotification : Notification
    {
        public string ActivationCode
        {
            get;
            set;
        }

        public string ActivationReason
        {
            get;
            internal set;
        }

        public DelegateCommand BuyProductCommand
        {
            get;
            internal set;
        }

        public DelegateCommand RegisterProductCommand
        {
            get;
            internal set;
        }
    }
}
