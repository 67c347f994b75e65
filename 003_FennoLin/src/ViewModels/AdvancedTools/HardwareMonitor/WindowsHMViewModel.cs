/* The Windows part of the hardware monitor (moved out of HardwareMonitorViewModel.2.cs, which stays out of the build). */
using Prism.Mvvm;
using Services.Interfaces.HardwareMonitor;
using System;
using System.Collections.Generic;
using System.Linq;
using Prism.Commands;
using System.Reflection;

namespace FennoLin.ViewModels.AdvancedTools.HardwareMonitor
{
    public class WindowsHMViewModel : BindableBase
    {
        private IHardwareMonitorService _hardwareMonitorService;

        private Services.Models.AdvancedTools.HardwareMonitor.WindowsDetails _windowsDetails;

        public Services.Models.AdvancedTools.HardwareMonitor.WindowsDetails WindowsDetails
        {
            get { return _windowsDetails; }
            set { SetProperty(ref _windowsDetails, value); }
        }


        private List<Services.Models.AdvancedTools.HardwareMonitor.ScheduledTask> _scheduledTasks;

        public List<Services.Models.AdvancedTools.HardwareMonitor.ScheduledTask> ScheduledTasks
        {
            get { return _scheduledTasks; }
            set { SetProperty(ref _scheduledTasks, value); }
        }


        private int _runningTaskCount;
        public int RunningTaskCount
        {
            get { return _runningTaskCount; }
            set { SetProperty(ref _runningTaskCount, value); }
        }


        private int _readyTaskCount;
        public int ReadyTaskCount
        {
            get { return _readyTaskCount; }
            set { SetProperty(ref _readyTaskCount, value); }
        }


        private int _queuedTaskCount;
        public int QueuedTaskCount
        {
            get { return _queuedTaskCount; }
            set { SetProperty(ref _queuedTaskCount, value); }
        }


        private List<Services.Models.AdvancedTools.HardwareMonitor.WindowsService> _windowsServices;

        public List<Services.Models.AdvancedTools.HardwareMonitor.WindowsService> WindowsServices
        {
            get { return _windowsServices; }
            set { SetProperty(ref _windowsServices, value); }
        }


        private int _runningServicesCount;
        public int RunningServicesCount
        {
            get { return _runningServicesCount; }
            set { SetProperty(ref _runningServicesCount, value); }
        }



        private int _stoppedServicesCount;
        public int StoppedServicesCount
        {
            get { return _stoppedServicesCount; }
            set { SetProperty(ref _stoppedServicesCount, value); }
        }


        private int _pausedServicesCount;
        public int PausedServicesCount
        {
            get { return _pausedServicesCount; }
            set { SetProperty(ref _pausedServicesCount, value); }
        }



        private Services.Models.AdvancedTools.HardwareMonitor.EnvironmentVariable _environmentVariable;

        public Services.Models.AdvancedTools.HardwareMonitor.EnvironmentVariable EnvironmentVariable
        {
            get { return _environmentVariable; }
            set { SetProperty(ref _environmentVariable, value); }
        }


        private Services.Models.AdvancedTools.HardwareMonitor.RegionSettings _regionSettings;

        public Services.Models.AdvancedTools.HardwareMonitor.RegionSettings RegionSettings
        {
            get { return _regionSettings; }
            set { SetProperty(ref _regionSettings, value); }
        }


        private List<Services.Models.AdvancedTools.HardwareMonitor.SystemFolderInfo> _systemFolderInfos;
        public List<Services.Models.AdvancedTools.HardwareMonitor.SystemFolderInfo> SystemFolderInfos
        {
            get { return _systemFolderInfos; }
            set { SetProperty(ref _systemFolderInfos, value); }
        }


        private List<List<string>> _netVersions;
        public List<List<string>> NetVersions
        {
            get { return _netVersions; }
            set { SetProperty(ref _netVersions, value); }
        }


        public WindowsHMViewModel(IHardwareMonitorService hardwareMonitorService)
        {
            this._hardwareMonitorService = hardwareMonitorService;
            Init();
        }

        private async void Init()
        {
            await System.Threading.Tasks.Task.Run(() =>
           {
               WindowsDetails = this._hardwareMonitorService.GetWindowsDetails();

               this.ScheduledTasks = this._hardwareMonitorService.GetScheduledTasks();

               if (this.ScheduledTasks != null)
               {
                   RunningTaskCount = ScheduledTasks.Where(t => t.State == Microsoft.Win32.TaskScheduler.TaskState.Running).Count();
                   ReadyTaskCount = ScheduledTasks.Where(t => t.State == Microsoft.Win32.TaskScheduler.TaskState.Ready).Count();
                   QueuedTaskCount = ScheduledTasks.Where(t => t.State == Microsoft.Win32.TaskScheduler.TaskState.Queued).Count();
               }

               this.WindowsServices = this._hardwareMonitorService.GetWindowsServices();
               if (this.WindowsServices != null)
               {
                   RunningServicesCount = this.WindowsServices.Where(s => s.Status == System.ServiceProcess.ServiceControllerStatus.Running).Count();
                   StoppedServicesCount = WindowsServices.Where(s => s.Status == System.ServiceProcess.ServiceControllerStatus.Stopped).Count();
                   PausedServicesCount = WindowsServices.Where(s => s.Status == System.ServiceProcess.ServiceControllerStatus.Paused).Count();
               }


               this.EnvironmentVariable = this._hardwareMonitorService.GetEnvironmentVariables();

               this.RegionSettings = this._hardwareMonitorService.GetRegionSettings();

               this.SystemFolderInfos = this._hardwareMonitorService.GetSystemFolders();

               this.NetVersions = this._hardwareMonitorService.GetDotNetVersions();
           });
        }
    }
}
