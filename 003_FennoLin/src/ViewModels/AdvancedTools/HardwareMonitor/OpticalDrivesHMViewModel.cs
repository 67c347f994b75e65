/*
 * Fetches the optical drive list from the hardware monitor service once, on a background thread
 * when the view model is created. It also sets a flag for the case where no drives are found. The
 * list is null and the flag is false until the fetch completes.
 */
using Prism.Mvvm;
using Services.Interfaces.HardwareMonitor;
using Services.Models.AdvancedTools.HardwareMonitor;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FennoLin.ViewModels.AdvancedTools.HardwareMonitor
{
    public class OpticalDrivesHMViewModel : BindableBase
    {
        private readonly IHardwareMonitorService _hardwareMonitorService;
        private List<OpticalDrive> _opticalDrives;
        private bool _noOpticalDrivesDetected;
        public OpticalDrivesHMViewModel(IHardwareMonitorService hardwareMonitorService)
        {
            _hardwareMonitorService = hardwareMonitorService;
            Init();
        }

        public List<OpticalDrive> OpticalDrives
        {
            get { return _opticalDrives; }
            set { SetProperty(ref _opticalDrives, value); }
        }

        public bool NoOpticalDrivesDetected
        {
            get { return _noOpticalDrivesDetected; }
            set { SetProperty(ref _noOpticalDrivesDetected, value); }
        }

        private async void Init()
        {
            await Task.Run(() =>
            {
                OpticalDrives = _hardwareMonitorService.GetOpticalDrives();
                // The flag is derived from the list just fetched, so an empty list sets it to
                // true. The service must return a non-null list, or Count throws inside the task.
                NoOpticalDrivesDetected = OpticalDrives.Count == 0;
            });
        }
    }
}
