/* The hardware monitor: what the PC is made of and how Windows is set up, read on request, and a
   live feed of processor, memory and disk use once StartLiveDataFeed has been called. */
using System;
using System.Collections.Generic;
using Services.Models.AdvancedTools.HardwareMonitor;

namespace Services.Interfaces.HardwareMonitor
{
    public interface IHardwareMonitorService
    {
        event EventHandler<LiveDataUpdatedEventArgs> LiveDataUpdated;
        void StartLiveDataFeed();
        Dictionary<string, List<string>> GetHardwareOverview();
        ProcessorData GetProcessorData();
        MemoryData GetMemoryData();
        MotherboardData GetMotherboardData();
        List<HardDrive> GetHardDrives();
        bool IsDriveSSD(string drive);
        List<VideoCard> GetVideoCards();
        List<MonitorData> GetMonitors();
        List<NetworkAdapter> GetNetworkAdapters();
        List<OpticalDrive> GetOpticalDrives();
        List<string> GetSoundCards();
        List<string> GetPlaybackDevices();
        List<string> GetRecordingkDevices();
        List<PrinterInfo> GetPrinters();
        List<PeripheralDevice> GetMouseAndKeyboards();
        WindowsDetails GetWindowsDetails();
        List<ScheduledTask> GetScheduledTasks();
        List<WindowsService> GetWindowsServices();
        EnvironmentVariable GetEnvironmentVariables();
        RegionSettings GetRegionSettings();
        List<SystemFolderInfo> GetSystemFolders();
        List<List<string>> GetDotNetVersions();
    }
}
