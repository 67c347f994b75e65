/* One tick of the live hardware feed: the processor's total and per-core use, the memory still
   available (in GB, as MemoryData.TotalMemory), the disks' busy percentage and the time. */
using System;
using System.Collections.Generic;

namespace Services.Models.AdvancedTools.HardwareMonitor
{
    public class LiveDataUpdatedEventArgs : EventArgs
    {
        public DateTime Time { get; set; }
        public UsageDataPoint Overview { get; set; }
        public List<UsageDataPoint> Cores { get; set; }
        public double AvailableMemory { get; set; }
        public double HddUsagePercent { get; set; }
    }
}
