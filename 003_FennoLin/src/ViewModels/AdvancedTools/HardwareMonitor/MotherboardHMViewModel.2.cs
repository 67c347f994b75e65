/*
 * Loads motherboard details once for binding: the constructor starts the service call on a worker
 * thread, and Motherboard stays null until that call returns and its setter raises change
 * notification.
 */
using Prism.Mvvm;
using Services.HardwareMonitor;
using Services.Interfaces.HardwareMonitor;
using Services.Models.AdvancedTools.HardwareMonitor;
using System.Threading.Tasks;

namespace FennoLin.ViewModels.AdvancedTools.HardwareMonitor
{
	public class MotherboardHMViewModel : BindableBase
	{
		private IHardwareMonitorService _hardwareMonitorService;
		private MotherboardData _motherboardData;
		public MotherboardHMViewModel(IHardwareMonitorService hardwareMonitorService)
		{
			_hardwareMonitorService = hardwareMonitorService;
			Init();
		}
		public MotherboardData Motherboard
		{
			get { return _motherboardData; }
			set { SetProperty(ref _motherboardData, value); }
		}
		private async void Init()
		{
			await Task.Run(() =>
			{
				Motherboard = _hardwareMonitorService.GetMotherboardData();
			});
		}
	}
}
