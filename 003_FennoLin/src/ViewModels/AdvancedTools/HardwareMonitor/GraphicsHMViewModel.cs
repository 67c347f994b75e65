/*
 * Loads the video cards and monitors from the hardware monitor service once, when the view model
 * is created. Both lists stay null until that background load finishes.
 */
using Prism.Mvvm;
using Services.Interfaces.HardwareMonitor;
using Services.Models.AdvancedTools.HardwareMonitor;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FennoLin.ViewModels.AdvancedTools.HardwareMonitor
{
    public class GraphicsHMViewModel : BindableBase
    {
        private readonly IHardwareMonitorService _hardwareMonitorService;
        private List<VideoCard> _videoCards;
        private List<MonitorData> _monitors;

        public GraphicsHMViewModel(IHardwareMonitorService hardwareMonitorService)
        {
            _hardwareMonitorService = hardwareMonitorService;
            Init();
        }

        public List<VideoCard> VideoCards
        {
            get { return _videoCards; }
            set { SetProperty(ref _videoCards, value); }
        }

        public List<MonitorData> Monitors
        {
            get { return _monitors; }
            set { SetProperty(ref _monitors, value); }
        }

        /// <summary>
        /// Both queries run one after the other on a thread-pool thread, and the setters raise
        /// PropertyChanged from that thread. Because Init is async void, a failure inside the task
        /// is rethrown at the await with no caller to catch it.
        /// </summary>
        private async void Init()
        {
            await Task.Run(() =>
            {
                VideoCards = _hardwareMonitorService.GetVideoCards();
                Monitors = _hardwareMonitorService.GetMonitors();
            });
        }
    }
}
