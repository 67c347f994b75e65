/* A printer: name, driver, port, and whether it is the default or a network printer. */
namespace Services.Models.AdvancedTools.HardwareMonitor
{
    public class PrinterInfo
    {
        public string Name { get; set; }
        public string DriverName { get; set; }
        public string PortName { get; set; }
        public bool IsDefault { get; set; }
        public bool IsNetwork { get; set; }
    }
}
