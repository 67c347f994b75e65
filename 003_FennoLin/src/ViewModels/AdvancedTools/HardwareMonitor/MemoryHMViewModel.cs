/*
 * Shows a memory overview loaded once in the background and a live usage chart fed by the
 * service's data event. This view model starts the live feed itself. Each tick is turned into used
 * memory and a percentage on the UI thread, then appended to a 30-point sliding chart series.
 * Ticks that arrive before the overview has loaded are dropped, because the percentage needs the
 * total memory figure.
 */
using LiveCharts;
using LiveCharts.Configurations;
using Prism.Mvvm;
using Services.HardwareMonitor;
using Services.Interfaces.HardwareMonitor;
using Services.Models.AdvancedTools.HardwareMonitor;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace FennoLin.ViewModels.AdvancedTools.HardwareMonitor
{
    public class MemoryHMViewModel : BindableBase
    {
        private readonly IHardwareMonitorService _hardwareMonitorService;
        private MemoryData _overview;
        private ChartValues<UsageDataPoint> _memoryUsage;
        private double _currentMemoryUsagePercentage;
        private double _currentMemoryUsage;
        private double _availableMemory;

        public MemoryHMViewModel(IHardwareMonitorService hardwareMonitorService)
        {
            // Created before subscribing, so the event handler never finds MemoryUsage null.
            MemoryUsage = new ChartValues<UsageDataPoint>();
            _hardwareMonitorService = hardwareMonitorService;
            _hardwareMonitorService.LiveDataUpdated += LiveDataUpdated;
            _hardwareMonitorService.StartLiveDataFeed();
            // Init does not block, so Overview can still be null when the first live ticks arrive.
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


        /// <summary>
        /// Charting.For registers the mapper for the UsageDataPoint type as a whole, so every chart
        /// plotting that type uses Time.Ticks as X and Value as Y.
        /// </summary>
        private void SetupChartMappers()
        {
            // X - time
            // Y - usage percentage
            Charting.For<UsageDataPoint>(Mappers.Xy<UsageDataPoint>()
                .X(model => model.Time.Ticks)   //use the date property as X
                .Y(model => model.Value));          //use the value property as Y
        }

        private void HandleMemoryUsage(UsageDataPoint memUsage)
        {
            // On the first sample the series is empty. It is padded with 29 NaN points at
            // one-second steps, from 29 seconds to 1 second before the sample, and then the sample
            // is added, giving 30 points in all. After that, each sample is appended and the
            // oldest removed, so the window stays at 30.
            if (MemoryUsage.Count < 30)
            {
                for (double i = -29; i < 0; i++)
                {
                    MemoryUsage.Add(new UsageDataPoint
                    {
                        Time = memUsage.Time.AddSeconds(i),
                        Value = double.NaN
                    });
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
            // Samples are skipped until Overview is loaded, because the calculation below divides
            // by its TotalMemory.
            if (Overview == null)
            {
                return;
            }

            if (Application.Current == null)
            {
                return;
            }

            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // Used memory is the total minus the available memory, in the same unit as
                // TotalMemory. For example, a total of 16 with 4 available gives a usage of 12, a
                // ratio of 0.75 and a chart value of 75. A TotalMemory of 0 makes the ratio NaN or
                // infinite.
                double usage = Overview.TotalMemory - e.AvailableMemory;
                double usagePercentage = usage / Overview.TotalMemory;

                HandleMemoryUsage(new UsageDataPoint
                {
                    Time = e.Time,
                    Value = usagePercentage * 100.0
                });
                CurrentMemoryUsagePercentage = usagePercentage * 100.0;
                CurrentMemoryUsage = usage;
                AvailableMemory = e.AvailableMemory;
            }));
        }
    }
}
