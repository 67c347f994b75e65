/*
 * Tracks memory use for a view. The constructor subscribes to the service's live data event and
 * starts the feed. It then loads a memory summary into Overview on a worker thread and registers
 * the chart mapping. Live samples are dropped until Overview is set, because the used share needs
 * its total. After that, each sample is posted to the WPF dispatcher, which adds it to a 30-point
 * rolling chart series and updates the current used, percentage and available figures.
 */
using LiveCharts;
using LiveCharts.Configurations;
using Prism.Mvvm;
using Services.HardwareMonitor;
using Services.Interfaces.HardwareMonitor;
using Services.Models.AdvancedTools.HardwareMonitor;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace FennoLin.ViewModels.AdvancedTools.HardwareMonitor
{
	public class MemoryHMViewModel : BindableBase
	{
		private IHardwareMonitorService _hardwareMonitorService;

		private MemoryData _overview;
		private ChartValues<UsageDataPoint> _memoryUsage;
		private double _currentMemoryUsagePercentage;
		private double _currentMemoryUsage;
		private double _availableMemory;
		public MemoryHMViewModel(IHardwareMonitorService hardwareMonitorService)
		{
			MemoryUsage = new ChartValues<UsageDataPoint>();
			_hardwareMonitorService = hardwareMonitorService;
			_hardwareMonitorService.LiveDataUpdated += LiveDataUpdated;
			_hardwareMonitorService.StartLiveDataFeed();
			Init();
			SetupChartMappers();
		}
		public MemoryData Overview
		{
			get { return _overview; }
			set { SetProperty(ref _overview, value); }
		}
		public ChartValues<UsageDataPoint> MemoryUsage
		{
			get { return _memoryUsage; }
			set { SetProperty(ref _memoryUsage, value); }
		}
		public double CurrentMemoryUsagePercentage
		{
			get { return _currentMemoryUsagePercentage; }
			set { SetProperty(ref _currentMemoryUsagePercentage, value); }
		}
		public double CurrentMemoryUsage
		{
			get { return _currentMemoryUsage; }
			set { SetProperty(ref _currentMemoryUsage, value); }
		}
		public double AvailableMemory
		{
			get { return _availableMemory; }
			set { SetProperty(ref _availableMemory, value); }
		}
		private async void Init()
		{
			await Task.Run(() =>
			{
				Overview = _hardwareMonitorService.GetMemoryData();
			});
		}

		private void SetupChartMappers()
		{
			// Registers a global mapping for UsageDataPoint, so every chart of that type plots
			// time ticks against value; the processor view model registers the same mapping.
			Charting.For<UsageDataPoint>(Mappers.Xy<UsageDataPoint>()
				.X(model => model.Time.Ticks)   //use the date time object to produce the axis values 
				.Y(model => model.Value)           //use the value property as the Y value
				);
		}

		/// <summary>
		/// Starting from an empty series, a sample at time t adds 29 NaN placeholders at t-29s to
		/// t-1s and then the sample, giving 30 points so the chart spans its full width at once.
		/// After that, each sample is appended and the oldest is removed, which keeps the count at
		/// 30.
		/// </summary>
		private void HandleMemoryUsage(UsageDataPoint memUsage)
		{
			if (MemoryUsage.Count < 30)
			{
				for (int i = -29; i < 0; i++)
				{
					MemoryUsage.Add(new UsageDataPoint { Time = memUsage.Time.AddSeconds(i), Value = double.NaN });
				}

				MemoryUsage.Add(memUsage);
			}
			else
			{
				MemoryUsage.Add(memUsage);
				MemoryUsage.RemoveAt(0);
			}
		}

		private void LiveDataUpdated(object sender, LiveDataUpdatedEventArgs e)
		{
			// Samples that arrive before the background load has set Overview are discarded, since
			// the total is needed for the share.
			if (Overview == null)
				return;
			if (Application.Current == null)
				return;
			// Background priority posts the work to the UI thread, where the chart collection and
			// bound properties are changed.
			Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
				new System.Action(() =>
				{
					// With a total of 16 and 4 available, used is 12, the share is 0.75, and both
					// the chart point and the percentage get 75.
					double usedMemory = Overview.TotalMemory - e.AvailableMemory;
					double usedMemoryPercetage = usedMemory / Overview.TotalMemory;
					HandleMemoryUsage(new UsageDataPoint { Time = e.Time, Value = usedMemoryPercetage * 100 });
					CurrentMemoryUsagePercentage = usedMemoryPercetage * 100;
					CurrentMemoryUsage = usedMemory;
					AvailableMemory = e.AvailableMemory;
				}));
		}
	}
}
