/*
 * Payload-free Prism event, a distinct type from CloseWindowEvent so subscriptions stay apart.
 */
using Prism.Events;

namespace EvlaNex.Events
{
    public class CloseWindowInstantlyEvent : PubSubEvent
    {
    }
}
