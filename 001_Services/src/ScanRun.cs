/* A finished scan-and-clean run as kept for "What was removed": what was removed and what was not. */
using System;
using System.Collections.Generic;

namespace Services
{
    public class ScanRun
    {
        public string Id { get; set; }
        public DateTime? WhenUtc { get; set; }
        public List<CleanTally.Line> Removed { get; set; } = new List<CleanTally.Line>();
        public List<CleanTally.Skip> NotRemoved { get; set; } = new List<CleanTally.Skip>();
    }
}
