/*
 * Loads the optical drive list once on a worker thread and exposes it for binding, along with a
 * flag the view can use when the list is empty.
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
		private IHardwareMonitorService _hardwareMonitorService;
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
				// Set after the list and derived from its count, so an empty list from the service
				// gives true and one drive gives false.
				NoOpticalDrivesDetected = OpticalDrives.Count == 0;
			});
		}
	}
}
