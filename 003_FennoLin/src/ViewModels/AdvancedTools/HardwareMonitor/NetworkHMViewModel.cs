/*
 * Fetches the network adapter list from the hardware monitor service once, on a background thread
 * when the view model is created. NetworkAdapters is null until the fetch completes.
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
        private readonly IHardwareMonitorService _hardwareMonitorService;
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

        /// <summary>
        /// There is no refresh, so adapters added or removed later are not shown until a new
        /// instance is created.
        /// </summary>
        private async void Init()
        {
            await Task.Run(() =>
            {
                NetworkAdapters = _hardwareMonitorService.GetNetworkAdapters();
            });
        }
    }
}
