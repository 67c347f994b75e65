/* The processor: name, maker, cores, logical processors, top clock in MHz, caches in KB and socket. */
namespace Services.Models.AdvancedTools.HardwareMonitor
{
    public class ProcessorData
    {
        public string Name { get; set; }
        public string Manufacturer { get; set; }
        public int Cores { get; set; }
        public int LogicalProcessors { get; set; }
        public int MaxClockSpeed { get; set; }
        public int L2CacheSize { get; set; }
        public int L3CacheSize { get; set; }
        public string Socket { get; set; }
        public string Architecture { get; set; }
    }
}
