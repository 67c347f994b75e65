/* A CD/DVD drive: name, drive letter, maker and media type. */
namespace Services.Models.AdvancedTools.HardwareMonitor
{
    public class OpticalDrive
    {
        public string Name { get; set; }
        public string Drive { get; set; }
        public string Manufacturer { get; set; }
        public string MediaType { get; set; }
    }
}
