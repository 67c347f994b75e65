/*
 * Loads the network adapter list once for binding: the constructor starts the service call on a
 * worker thread, and NetworkAdapters stays null until that call returns and its setter raises
 * change notification.
 */
using Prism.Mvvm;
using Services.Interfaces.HardwareMonitor;
using Services.Models.AdvancedTools.HardwareMonitor;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FennoLin.ViewModels.AdvancedTools.HardwareMonitor
{
	public class NetworkHMViewModel : BindableBase
	{
		private IHardwareMonitorService _hardwareMonitorService;
		private List<NetworkAdapter> _networkAdapters;
		public NetworkHMViewModel(IHardwareMonitorService hardwareMonitorService)
		{
			_hardwareMonitorService = hardwareMonitorService;
			Init();
		}
		public List<NetworkAdapter> NetworkAdapters
		{
			get { return _networkAdapters; }
			set { SetProperty(ref _networkAdapters, value); }
		}
		private async void Init()
		{
			await Task.Run(() =>
			{
				NetworkAdapters = _hardwareMonitorService.GetNetworkAdapters();
			});
		}
	}
}
