/* A display: its name, maker and screen size in pixels. */
namespace Services.Models.AdvancedTools.HardwareMonitor
{
    public class MonitorData
    {
        public string Name { get; set; }
        public string Manufacturer { get; set; }
        public int ScreenWidth { get; set; }
        public int ScreenHeight { get; set; }
    }
}
