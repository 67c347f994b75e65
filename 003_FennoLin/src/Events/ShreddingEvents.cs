/* Drive-shredder events: the counts found by the pre-shred scan, and the end of a shred run. */
using Prism.Events;
using Services.Interfaces.AppScanner;

namespace FennoLin.Events
{
    public class ShreddingScanResultEvent : PubSubEvent<ScanResultPayload>
    {
    }

    public class ShreddingCompletedEvent : PubSubEvent
    {
    }
}
