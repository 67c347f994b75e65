/* A system folder: its name and where it is. */
namespace Services.Models.AdvancedTools.HardwareMonitor
{
    public class SystemFolderInfo
    {
        public string Name { get; set; }
        public string Path { get; set; }
    }
}
