/*
 * Payload-free Prism pub/sub event; subscribers get only the signal itself.
 */
using Prism.Events;

namespace EvlaNex.Events
{
    public class CloseWindowEvent : PubSubEvent
    {
    }
}
