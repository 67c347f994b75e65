/* Unwanted software found by its footprints: its name, a line about what was found, and every trace. */
using System.Collections.Generic;

namespace Services.Footprints
{
    public class FootprintDetection
    {
        public string ThreatName { get; set; }
        public string Summary { get; set; }
        public List<FootprintHit> Hits { get; set; } = new List<FootprintHit>();
    }
}
