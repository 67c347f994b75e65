/*
 * The home screen: its scan, tune-up and optimizer tiles, whose text lines the engines write as
 * their work finishes, and the hardware monitor the tune-up group builds for it.
 */
using FennoLin.Interfaces.ViewModels;
using FennoLin.ViewModels.AdvancedTools.HardwareMonitor;
using Prism.Mvvm;

namespace FennoLin.ViewModels
{
    public class HomeViewModel : BindableBase, IHomeViewModel
    {
        private HomeNavigationItemViewModel _optimizer;
        private HardwareMonitorViewModel _hardwareVM;

        public HomeNavigationItemViewModel Scan { get; } = new HomeNavigationItemViewModel { HeaderText = "Scan" };

        public HomeNavigationItemViewModel Tuneup { get; } = new HomeNavigationItemViewModel { HeaderText = "Tuneup" };

        /// <summary>Null until the startup optimizer makes it with its loading text.</summary>
        public HomeNavigationItemViewModel Optimizer
        {
            get { return _optimizer; }
            set { SetProperty(ref _optimizer, value); }
        }

        public HardwareMonitorViewModel HardwareVM
        {
            get { return _hardwareVM; }
            set { SetProperty(ref _hardwareVM, value); }
        }
    }
}
