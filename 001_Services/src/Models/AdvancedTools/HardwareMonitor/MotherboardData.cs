/* The main board and its BIOS. */
namespace Services.Models.AdvancedTools.HardwareMonitor
{
    public class MotherboardData
    {
        public string Manufacturer { get; set; }
        public string Product { get; set; }
        public string Version { get; set; }
        public string SerialNumber { get; set; }
        public string BiosVendor { get; set; }
        public string BiosVersion { get; set; }
        public string BiosDate { get; set; }
    }
}
