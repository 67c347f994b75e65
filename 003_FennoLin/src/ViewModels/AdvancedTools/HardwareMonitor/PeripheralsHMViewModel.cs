/*
 * Loads printers and mouse/keyboard devices once for binding: both service calls run one after the
 * other on a single worker thread, and each list stays null until its own call returns.
 */
using Prism.Mvvm;
using Services.Interfaces.HardwareMonitor;
using Services.Models.AdvancedTools.HardwareMonitor;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FennoLin.ViewModels.AdvancedTools.HardwareMonitor
{
	public class PeripheralsHMViewModel : BindableBase
	{
		private IHardwareMonitorService _hardwareMonitorService;
		private List<PrinterInfo> _printers;
		private List<PeripheralDevice> _peripherals;
		public PeripheralsHMViewModel(IHardwareMonitorService hardwareMonitorService)
		{
			_hardwareMonitorService = hardwareMonitorService;
			Init();
		}
		public List<PrinterInfo> Printers
		{
			get { return _printers; }
			set { SetProperty(ref _printers, value); }
		}
		public List<PeripheralDevice> Peripherals
		{
			get { return _peripherals; }
			set { SetProperty(ref _peripherals, value); }
		}
		private async void Init()
		{
			await Task.Run(() =>
			{
				// Printers is set first, so the view may show printers while Peripherals is still
				// null.
				Printers = _hardwareMonitorService.GetPrinters();
				Peripherals = _hardwareMonitorService.GetMouseAndKeyboards();
			});
		}
	}
}
