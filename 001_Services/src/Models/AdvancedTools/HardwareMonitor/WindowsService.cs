/*
 * One Windows service as the service lists show it: its display name and its state.
 */
using System.ServiceProcess;

namespace Services.Models.AdvancedTools.HardwareMonitor
{
    public class WindowsService
    {
        /// <summary>The display name.</summary>
        public string Name { get; set; }
        public ServiceControllerStatus Status { get; set; }
    }
}
