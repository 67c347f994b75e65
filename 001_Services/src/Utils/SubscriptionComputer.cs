/*
 * One computer of a subscription as the licence server lists it: its name, whether it is this
 * PC, the short form of its machine id, when it was activated and last seen, and the id the
 * server removes it by.
 */
using System;

namespace Services.Utils
{
    public class SubscriptionComputer
    {
        public string Name { get; set; }
        public bool IsThisPc { get; set; }
        public string MachineIdShort { get; set; }
        public DateTime? ActivatedUtc { get; set; }
        public DateTime? LastSeenUtc { get; set; }
        public string RemoveId { get; set; }
    }
}
