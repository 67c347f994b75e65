/* The home screen's tiles (scan, tune-up, optimizer) whose text lines the engines fill, and the hardware monitor it shows. */
using FennoLin.ViewModels;
using FennoLin.ViewModels.AdvancedTools.HardwareMonitor;

namespace FennoLin.Interfaces.ViewModels
{
    public interface IHomeViewModel
    {
        HomeNavigationItemViewModel Scan { get; }
        HomeNavigationItemViewModel Tuneup { get; }
        HomeNavigationItemViewModel Optimizer { get; set; }
        HardwareMonitorViewModel HardwareVM { get; set; }
    }
}
