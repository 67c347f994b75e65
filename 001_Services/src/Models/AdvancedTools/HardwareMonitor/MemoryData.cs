/* The installed memory: total in GB, and each module as "capacity speed type" text. */
using System.Collections.Generic;

namespace Services.Models.AdvancedTools.HardwareMonitor
{
    public class MemoryData
    {
        public double TotalMemory { get; set; }
        public int Slots { get; set; }
        public List<string> Modules { get; set; }
    }
}
