/*
 * Shows the machine's hard drives and a live disk-usage percentage. The constructor subscribes to
 * the service's LiveDataUpdated event and then starts a background load of the drive list; the
 * size of the first drive in that list becomes the HddInfo text. Usage values arrive through the
 * event and are copied to HddUsagePercent on the WPF dispatcher thread.
 */
namespace FennoLin.ViewModels.AdvancedTools.HardwareMonitor
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using Prism.Mvvm;
    using Services.HardwareMonitor;
    using Services.Interfaces.HardwareMonitor;
    using Services.Models.AdvancedTools.HardwareMonitor;

    public class HardDriveHMViewModel : BindableBase
    {
        private IHardwareMonitorService _hardwareMonitorService;
        private List<HardDrive> _hardDrives;
        private double _hddUsagePercent;
        private string _hddInfo;

        public HardDriveHMViewModel(IHardwareMonitorService hardwareMonitorService)
        {
            this._hardwareMonitorService = hardwareMonitorService;
            this._hardwareMonitorService.LiveDataUpdated += this.LiveDataUpdated;

            Init();
        }

        public List<HardDrive> HardDrives
        {
            get
            {
                return this._hardDrives;
            }
            set
            {
                this.SetProperty(ref this._hardDrives, value);
            }
        }

        public double HddUsagePercent
        {
            get
            {
                return this._hddUsagePercent;
            }
            set
            {
                this.SetProperty(ref this._hddUsagePercent, value);
            }
        }

        public string HddInfo
        {
            get
            {
                return this._hddInfo;
            }
            set
            {
                this.SetProperty(ref this._hddInfo, value);
            }
        }

        /// <summary>
        /// Runs on the thread pool so the constructor does not wait; HddInfo stays null when no
        /// drives are returned.
        /// </summary>
        private async void Init()
        {
            await System.Threading.Tasks.Task.Run(() =>
            {
                this.HardDrives = this._hardwareMonitorService.GetHardDrives();
                if (this.HardDrives.Count > 0)
                {
                    // Formats with two decimals and culture group separators; for example, a
                    // first-drive Size of 1863.016 gives "1,863.02GB" under an en-US culture.
                    this.HddInfo = this.HardDrives.First().Size.ToString("N2") + "GB";
                }
            });
        }

        private void LiveDataUpdated(object sender, LiveDataUpdatedEventArgs e)
        {
            // Without a WPF application there is no dispatcher to marshal to, so the value is
            // dropped.
            if (Application.Current == null)
            {
                return;
            }

            // Queued at Background priority and not awaited, so the handler returns at once and
            // the property change is raised later on the UI thread.
            Application.Current.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() =>
                {
                    // in app thread
                    this.HddUsagePercent = e.HddUsagePercent;
                }));
        }
    }
}
