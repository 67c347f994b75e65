/* A graphics adapter: name, memory in GB, driver version, processor and current mode. */
namespace Services.Models.AdvancedTools.HardwareMonitor
{
    public class VideoCard
    {
        public string Name { get; set; }
        public double AdapterRam { get; set; }
        public string DriverVersion { get; set; }
        public string VideoProcessor { get; set; }
        public string CurrentResolution { get; set; }
        public int RefreshRate { get; set; }
    }
}
