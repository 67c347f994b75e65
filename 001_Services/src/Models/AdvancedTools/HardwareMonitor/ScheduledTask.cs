/* A scheduled task: name, folder path, state and its last and next run. */
using System;
using Microsoft.Win32.TaskScheduler;

namespace Services.Models.AdvancedTools.HardwareMonitor
{
    public class ScheduledTask
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public TaskState State { get; set; }
        public DateTime LastRunTime { get; set; }
        public DateTime NextRunTime { get; set; }
    }
}
