/*
 * Fetches the motherboard details from the hardware monitor service once, on a background thread
 * when the view model is created. Motherboard is null until that fetch completes.
 */
using Prism.Mvvm;
using Services.Interfaces.HardwareMonitor;
using Services.Models.AdvancedTools.HardwareMonitor;
using System.Threading.Tasks;

namespace FennoLin.ViewModels.AdvancedTools.HardwareMonitor
{
    public class MotherboardHMViewModel : BindableBase
    {
        private readonly IHardwareMonitorService _hardwareMonitorService;
        private MotherboardData _motherboardData;
        public MotherboardHMViewModel(IHardwareMonitorService hardwareMonitorService)
        {
            _hardwareMonitorService = hardwareMonitorService;
            Init();
        }

        public MotherboardData Motherboard {
            get
            {
                return _motherboardData;
            }
            set
            {
                SetProperty(ref _motherboardData, value);
            }
        }

        /// <summary>
        /// The setter runs on the thread-pool thread, and an exception from the service surfaces at
        /// the await of this async void method.
        /// </summary>
        private async void Init()
        {
            await Task.Run(() =>
            {
                Motherboard = _hardwareMonitorService.GetMotherboardData();
            });
        }
    }
}
