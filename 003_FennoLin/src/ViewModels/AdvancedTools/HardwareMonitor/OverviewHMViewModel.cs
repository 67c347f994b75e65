/*
 * Builds a hardware summary page from two sources. The service returns text lines grouped under
 * short category keys, and each group is copied into its own observable collection. Four headline
 * strings come from PCUtils. All of this happens in the constructor on the calling thread, because
 * Init contains no await.
 */
using Prism.Commands;
using Services;
using Services.Interfaces.HardwareMonitor;
using System.Collections.ObjectModel;

namespace FennoLin.ViewModels.AdvancedTools.HardwareMonitor
{
	public class OverviewHMViewModel : NavigationAwareViewModel
	{
		private IHardwareMonitorService _hardwareMonitorService;

		private string _ram;
		private string _processor;
		private string _operatingSystem;
		private string _graphicsProcessor;

		/// <summary>
		/// One collection per hardware category, each filled from the service entry whose key is
		/// read in Init; for example MotherboardDetails comes from "MB" and OpricalDrivesDetails
		/// from "OPT".
		/// </summary>
		private ObservableCollection<string> _osDetails;
		private ObservableCollection<string> _cpuDetails;
		private ObservableCollection<string> _ramDetails;
		private ObservableCollection<string> _mbDetails;
		private ObservableCollection<string> _gpuDetails;
		private ObservableCollection<string> _hddDetails;
		private ObservableCollection<string> _audioDetails;
		private ObservableCollection<string> _peripheralsDetails;
		private ObservableCollection<string> _networkDetails;
		private ObservableCollection<string> _opricalDrivesDetails;

		public OverviewHMViewModel(IHardwareMonitorService hardwareMonitorService)
		{
			_hardwareMonitorService = hardwareMonitorService;
			Init();
		}

		/// <summary>
		/// Declared async but contains no await, so it runs to completion synchronously inside the
		/// constructor. Construction therefore waits for the service call and all four PCUtils
		/// calls before the view model is usable.
		/// </summary>
		private async void Init()
		{
			// The overview is read once; the collections are not refreshed afterwards unless the
			// view model is rebuilt.
			var data = _hardwareMonitorService.GetHardwareOverview();
			// Each property gets a new collection built from its category's entries, and its
			// setter raises a single change notification for the whole list.
			OsDetails = new ObservableCollection<string>(data["OS"]);
			CpuDetails = new ObservableCollection<string>(data["CPU"]);
			RamDetails = new ObservableCollection<string>(data["RAM"]);
			MotherboardDetails = new ObservableCollection<string>(data["MB"]);
			GpuDetails = new ObservableCollection<string>(data["GPU"]);
			HddDetails = new ObservableCollection<string>(data["HDD"]);
			AudioDetails = new ObservableCollection<string>(data["AUD"]);
			PeripheralsDetails = new ObservableCollection<string>(data["PER"]);
			NetworkDetails = new ObservableCollection<string>(data["NET"]);
			OpricalDrivesDetails = new ObservableCollection<string>(data["OPT"]);
			// The headline strings are read from PCUtils directly rather than from the service's
			// category entries, and they are set after all ten collections.
			OperatingSystem = PCUtils.GetOperatingSystem();
			GraphicsProcessor = PCUtils.GetGrapficProcessorName();
			Processor = PCUtils.GetProcessorName();
			Ram = PCUtils.GetRam(true);
		}

		public string OperatingSystem
		{
			get { return _operatingSystem; }
			set { SetProperty(ref _operatingSystem, value); }
		}
		public string GraphicsProcessor
		{
			get { return _graphicsProcessor; }
			set { SetProperty(ref _graphicsProcessor, value); }
		}
		public string Processor
		{
			get { return _processor; }
			set { SetProperty(ref _processor, value); }
		}
		public string Ram
		{
			get { return _ram; }
			set { SetProperty(ref _ram, value); }
		}

		/// <summary>
		/// These collection properties are bound by the view, and each one is replaced as a whole
		/// rather than edited item by item.
		/// </summary>
		public ObservableCollection<string> OsDetails
		{
			get { return _osDetails; }
			set { SetProperty(ref _osDetails, value); }
		}
		public ObservableCollection<string> CpuDetails
		{
			get { return _cpuDetails; }
			set { SetProperty(ref _cpuDetails, value); }
		}
		public ObservableCollection<string> RamDetails
		{
			get { return _ramDetails; }
			set { SetProperty(ref _ramDetails, value); }
		}
		public ObservableCollection<string> MotherboardDetails
		{
			get { return _mbDetails; }
			set { SetProperty(ref _mbDetails, value); }
		}
		public ObservableCollection<string> GpuDetails
		{
			get { return _gpuDetails; }
			set { SetProperty(ref _gpuDetails, value); }
		}
		public ObservableCollection<string> HddDetails
		{
			get { return _hddDetails; }
			set { SetProperty(ref _hddDetails, value); }
		}
		public ObservableCollection<string> AudioDetails
		{
			get { return _audioDetails; }
			set { SetProperty(ref _audioDetails, value); }
		}
		public ObservableCollection<string> PeripheralsDetails
		{
			get { return _peripheralsDetails; }
			set { SetProperty(ref _peripheralsDetails, value); }
		}
		public ObservableCollection<string> NetworkDetails
		{
			get { return _networkDetails; }
			set { SetProperty(ref _networkDetails, value); }
		}
		public ObservableCollection<string> OpricalDrivesDetails
		{
			get { return _opricalDrivesDetails; }
			set { SetProperty(ref _opricalDrivesDetails, value); }
		}
	}
}
