/* A physical disk: model, size in GB, interface, serial number, media and partition count. */
namespace Services.Models.AdvancedTools.HardwareMonitor
{
    public class HardDrive
    {
        public string Model { get; set; }
        public double Size { get; set; }
        public string InterfaceType { get; set; }
        public string SerialNumber { get; set; }
        public string MediaType { get; set; }
        public int Partitions { get; set; }
        public string Status { get; set; }
    }
}
