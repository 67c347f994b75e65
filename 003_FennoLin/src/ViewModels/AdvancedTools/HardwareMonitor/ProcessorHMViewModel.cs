/*
 * Tracks processor load for a view. The constructor subscribes to the live data event, starts the
 * feed, loads processor details into Overview on a worker thread, and registers chart mappings for
 * total usage and per-core bars. Each live update is posted to the WPF dispatcher. There, the
 * total sample feeds a 30-point rolling series and a rounded axis maximum, and the per-core values
 * fill or refresh the core bars and labels. Updates are handled whether or not Overview has
 * loaded.
 */
using LiveCharts;
using LiveCharts.Configurations;
using Prism.Mvvm;
using Services.HardwareMonitor;
using Services.Interfaces.HardwareMonitor;
using Services.Models.AdvancedTools.HardwareMonitor;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace FennoLin.ViewModels.AdvancedTools.HardwareMonitor
{
	public class ProcessorHMViewModel : BindableBase
	{
		private IHardwareMonitorService _hardwareMonitorService;

		private ProcessorData _overview;
		private ChartValues<UsageDataPoint> _cpuUsage;
		private ChartValues<CoreUsageViewModel> _coresUsage;
		/// <summary>
		/// Starts at 10 so the axis has a range before the first sample arrives.
		/// </summary>
		private double _maxCpuUsage = 10;
		private double _currentCpuUsage;
		private System.Collections.Generic.List<string> _coreLabels;

		public ProcessorHMViewModel(IHardwareMonitorService hardwareMonitorService)
		{
			CpuUsage = new ChartValues<UsageDataPoint>();
			_hardwareMonitorService = hardwareMonitorService;
			_hardwareMonitorService.LiveDataUpdated += ProcessorLiveDataUpdated;
			_hardwareMonitorService.StartLiveDataFeed();
			Init();
			SetupChartMappers();
		}
		public ProcessorData Overview
		{
			get { return _overview; }
			set { SetProperty(ref _overview, value); }
		}
		public ChartValues<UsageDataPoint> CpuUsage
		{
			get { return _cpuUsage; }
			set { SetProperty(ref _cpuUsage, value); }
		}
		public ChartValues<CoreUsageViewModel> CoresUsage
		{
			get { return _coresUsage; }
			set { SetProperty(ref _coresUsage, value); }
		}
		public double CurrentCpuUsage
		{
			get { return _currentCpuUsage; }
			set { SetProperty(ref _currentCpuUsage, value); }
		}
		public double MaxCpuUsage
		{
			get { return _maxCpuUsage; }
			set { SetProperty(ref _maxCpuUsage, value); }
		}
		public System.Collections.Generic.List<string> CoreLabels
		{
			get { return _coreLabels; }
			set { SetProperty(ref _coreLabels, value); }
		}
		private async void Init()
		{
			await Task.Run(() =>
			{
				Overview = _hardwareMonitorService.GetProcessorData();
			});
		}

		private void SetupChartMappers()
		{
			var cpuUsageMapper = Mappers.Xy<UsageDataPoint>()
				.X(model => model.Time.Ticks)   //use the date time object to produce the axis values 
				.Y(model => model.Value);           //use the value property as the Y value

			// Core bars are placed on the X axis by core Id and sized by their usage value.
			var coreUsageMapper = Mappers.Xy<CoreUsageViewModel>()
				.X(model => model.Id)
				.Y(model => model.Value);

			Charting.For<UsageDataPoint>(cpuUsageMapper);
			Charting.For<CoreUsageViewModel>(coreUsageMapper);
		}

		/// <summary>
		/// The first batch creates the core collection and its labels, which fixes the set of cores
		/// shown. Later batches update values in place by matching Id, so cores absent from the
		/// first batch are ignored.
		/// </summary>
		private void HandleCoresUsage(System.Collections.Generic.List<UsageDataPoint> coreUsages)
		{
			if (CoresUsage == null)
			{
				CoresUsage = new ChartValues<CoreUsageViewModel>(coreUsages.Select(c => new CoreUsageViewModel { Id = c.Id, Value = c.Value }).ToList());
				// Labels are one-based, so cores with Id 0 and 1 are shown as "#1" and "#2".
				CoreLabels = CoresUsage.Select(c => "#" + (c.Id + 1)).ToList();
			}
			else
			{
				foreach (var core in coreUsages)
				{
					var nCore = CoresUsage.FirstOrDefault(c => c.Id == core.Id);
					if (nCore != null)
					{
						nCore.Value = core.Value;
					}
				}
			}
		}
		/// <summary>
		/// Uses the same padding and rolling-window scheme as the memory chart: 29 NaN placeholders
		/// plus the first sample, then add newest and drop oldest at 30 points.
		/// </summary>
		private void HandleCpuUsage(UsageDataPoint processorUsage)
		{
			CurrentCpuUsage = processorUsage.Value;
			if (CpuUsage.Count < 30)
			{
				for (int i = -29; i < 0; i++)
				{
					CpuUsage.Add(new UsageDataPoint { Time = processorUsage.Time.AddSeconds(i), Value = double.NaN });
				}

				CpuUsage.Add(processorUsage);
			}
			else
			{
				CpuUsage.Add(processorUsage);
				CpuUsage.RemoveAt(0);
			}

			// Rounds the highest value in the window up to a multiple of ten and adds ten of
			// headroom. For example, a peak of 37 gives ceil(3.7)*10+10 = 50, and a peak of 95
			// gives 110, which is then capped to 100.
			var maxCpuUsage = (int)(Math.Ceiling(CpuUsage.Max(u => u.Value) / 10) * 10) + 10;
			if (double.IsInfinity(maxCpuUsage))
			{
				maxCpuUsage = 100;
			}
			MaxCpuUsage = maxCpuUsage > 100 ? 100 : maxCpuUsage;
		}
		private void ProcessorLiveDataUpdated(object sender, LiveDataUpdatedEventArgs e)
		{
			if(Application.Current == null)
				return;
			// Total and per-core handling run together in one dispatcher callback, so the line
			// chart and bars change in the same UI pass.
			Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
			{
				HandleCpuUsage(e.Overview);
				HandleCoresUsage(e.Cores);
			}));
		}
	}
}
