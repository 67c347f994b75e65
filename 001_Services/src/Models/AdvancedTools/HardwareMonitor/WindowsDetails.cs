/* The installed Windows: name, version, build, architecture, install and boot times, owner and folders. */
using System;

namespace Services.Models.AdvancedTools.HardwareMonitor
{
    public class WindowsDetails
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string BuildNumber { get; set; }
        public string Architecture { get; set; }
        public DateTime? InstallDate { get; set; }
        public DateTime? LastBootUpTime { get; set; }
        public string RegisteredUser { get; set; }
        public string ComputerName { get; set; }
        public string SerialNumber { get; set; }
        public string WindowsDirectory { get; set; }
        public string SystemDirectory { get; set; }
    }
}
