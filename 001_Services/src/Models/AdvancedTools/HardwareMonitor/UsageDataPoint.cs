/* One sample of a usage chart: the core it belongs to (for per-core samples), when it was taken and the percentage. */
using System;

namespace Services.Models.AdvancedTools.HardwareMonitor
{
    public class UsageDataPoint
    {
        public int Id { get; set; }
        public DateTime Time { get; set; }
        public double Value { get; set; }
    }
}
