/* A mouse or keyboard: its name, kind ("Mouse" or "Keyboard") and maker. */
namespace Services.Models.AdvancedTools.HardwareMonitor
{
    public class PeripheralDevice
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Manufacturer { get; set; }
    }
}
