/* One entry of the shield's event log: which program changed what, and what the shield did. */
using System;

namespace Services.Ransomware
{
    public class ShieldEvent
    {
        public string Id { get; set; }
        public DateTime WhenUtc { get; set; }
        public string Program { get; set; }
        public string Path { get; set; }
        public string Source { get; set; }
        public string Target { get; set; }
        public string Result { get; set; }
    }
}
