/*
 * Shows the hard drive list and a size label loaded once in the background, plus a disk usage
 * percentage refreshed by the service's live-data event. The constructor subscribes before
 * starting the load, so usage updates can arrive before the drive list does.
 */
using Prism.Mvvm;
using Services.HardwareMonitor;
using Services.Interfaces.HardwareMonitor;
using Services.Models.AdvancedTools.HardwareMonitor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace FennoLin.ViewModels.AdvancedTools.HardwareMonitor
{
    public class HardDriveHMViewModel : BindableBase
    {
        private readonly IHardwareMonitorService _hardwareMonitorService;
        private List<HardDrive> _hardDrives;
        private double _hddUsagePercent;
        private string _hddInfo;
        public HardDriveHMViewModel(IHardwareMonitorService hardwareMonitorService)
        {
            _hardwareMonitorService = hardwareMonitorService;
            _hardwareMonitorService.LiveDataUpdated += LiveDataUpdated;

            Init();
        }

        public List<HardDrive> HardDrives
        {
            get { return _hardDrives; }
            set { SetProperty(ref _hardDrives, value); }
        }
        public double HddUsagePercent
        {
            get { return _hddUsagePercent; }
            set { SetProperty(ref _hddUsagePercent, value); }
        }

        public string HddInfo
        {
            get { return _hddInfo; }
            set { SetProperty(ref _hddInfo, value); }
        }
        private async void Init()
        {
            await Task.Run(() =>
            {
                HardDrives = _hardwareMonitorService.GetHardDrives();
                // Only the first drive's size feeds HddInfo, formatted with N2 and "GB". For
                // example, 931.5 gives "931.50GB", and 1234.5 gives "1,234.50GB" in an en-US
                // culture. With no drives, HddInfo stays null.
                if (HardDrives.Count > 0)
                {
                    HddInfo = $"{HardDrives.First().Size.ToString("N2")}GB";
                }
            });
        }

        private void LiveDataUpdated(object sender, LiveDataUpdatedEventArgs e)
        {
            // Application.Current is null when no WPF application is running, so the tick is
            // dropped.
            if (Application.Current == null)
            {
                return;
            }

            // Queues the update on the UI thread at Background priority without blocking the
            // thread that raised the event.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                HddUsagePercent = e.HddUsagePercent;
            }));
        }
    }
}
