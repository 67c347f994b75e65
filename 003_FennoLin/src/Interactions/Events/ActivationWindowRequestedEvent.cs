/*
 * Prism pub-sub event whose payload holds a subject string that is fixed at construction and
 * read-only afterwards.
 */
using Prism.Events;

namespace FennoLin.Interactions.Events
{
    public class ActivationWindowRequestedEvent : PubSubEvent<ActivationWindowRequestedPayload> { }

    public class ActivationWindowRequestedPayload
    {
        public ActivationWindowRequestedPayload(string subject)
        {
            Subject = subject;
        }

        public string Subject
        {
            get;
            private set;
        }
    }
}
