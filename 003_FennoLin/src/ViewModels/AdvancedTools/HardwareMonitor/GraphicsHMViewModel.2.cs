/*
 * Loads the video card and monitor lists from the injected hardware monitor service once, on a
 * thread-pool task started by the constructor, and exposes them as bindable lists. The constructor
 * returns before the lists are filled, so both properties are null until the task finishes.
 */
namespace FennoLin.ViewModels.AdvancedTools.HardwareMonitor
{
    using System.Collections.Generic;
    using Prism.Mvvm;
    using Services.Interfaces.HardwareMonitor;
    using Services.Models.AdvancedTools.HardwareMonitor;

    public class GraphicsHMViewModel : BindableBase
    {
        private IHardwareMonitorService _hardwareMonitorService;

        private List<VideoCard> _videoCards;

        private List<MonitorData> _monitors;

        public GraphicsHMViewModel(IHardwareMonitorService hardwareMonitorService)
        {
            this._hardwareMonitorService = hardwareMonitorService;
            Init();
        }

        public List<VideoCard> VideoCards
        {
            get
            {
                return this._videoCards;
            }
            set
            {
                this.SetProperty(ref this._videoCards, value);
            }
        }

        public List<MonitorData> Monitors
        {
            get
            {
                return this._monitors;
            }
            set
            {
                this.SetProperty(ref this._monitors, value);
            }
        }

        /// <summary>
        /// Both service calls run in one background task, video cards first, and each assignment
        /// raises PropertyChanged from that worker thread.
        /// </summary>
        private async void Init()
        {
            await System.Threading.Tasks.Task.Run(() =>
            {
                this.VideoCards = this._hardwareMonitorService.GetVideoCards();
                this.Monitors = this._hardwareMonitorService.GetMonitors();
            });
        }
    }
}
