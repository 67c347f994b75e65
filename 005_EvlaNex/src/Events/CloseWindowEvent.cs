/*
 * Two Prism events without payload that the popup view models publish to close their window.
 */
using Prism.Events;

namespace EvlaNex.Events
{
    public class CloseWindowEvent : PubSubEvent { }
    public class CloseWindowInstantlyEvent : PubSubEvent { }
}
