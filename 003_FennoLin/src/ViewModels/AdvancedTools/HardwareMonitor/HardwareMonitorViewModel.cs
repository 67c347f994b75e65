/*
 * Backs the hardware monitor page. The constructor hands one shared hardware monitor service to
 * eleven per-category child view models, which the page reaches through read-only properties. A
 * set of boolean flags records which category tab is selected, and each flag raises change
 * notification so bound views update. SelectTabCommand takes a flag's property name as its
 * parameter and sets that flag by reflection, so one command serves every tab.
 */
using Prism.Commands;
using Prism.Mvvm;
using Services.Interfaces.HardwareMonitor;
using System.Reflection;
using FennoLin.ViewModels.AdvancedTools.HardwareMonitor;

namespace FennoLin.ViewModels.AdvancedTools.HardwareMonitor
{
    public class HardwareMonitorViewModel : BindableBase
    {
        /// <summary>
        /// Held for the view model's lifetime; the same instance goes to every child view model, so
        /// they all read from one service.
        /// </summary>
        private IHardwareMonitorService _hardwareMonitorService;
        #region Constructors
        /// <summary>
        /// The children are built once here and never replaced, since their setters are private.
        /// </summary>
        public HardwareMonitorViewModel(IHardwareMonitorService hardwareMonitorService)
        {
            _hardwareMonitorService = hardwareMonitorService;

            //Selecting Tabs
            SelectTabCommand = new DelegateCommand<string>(ExecuteSelectTabCommand, CanExecuteSelectTabCommand);

            //Initializing Sub ViewModels
            GraphicsVM = new GraphicsHMViewModel(hardwareMonitorService);
            HardDriveVM = new HardDriveHMViewModel(hardwareMonitorService);
            MemoryVM = new MemoryHMViewModel(hardwareMonitorService);
            MotherboardVM = new MotherboardHMViewModel(hardwareMonitorService);
            NetworkVM = new NetworkHMViewModel(hardwareMonitorService);
            OpticalDrivesVM = new OpticalDrivesHMViewModel(hardwareMonitorService);
            OverviewVM = new OverviewHMViewModel(hardwareMonitorService);
            PeripheralsVM = new PeripheralsHMViewModel(hardwareMonitorService);
            ProcessorVM = new ProcessorHMViewModel(hardwareMonitorService);
            SoundVM = new SoundHMViewModel(hardwareMonitorService);
            WindowsVM = new WindowsHMViewModel(hardwareMonitorService);
        }

        #endregion

        #region Tab Selection
        /// <summary>
        /// SetProperty raises PropertyChanged only when the value actually changes, so setting a
        /// flag that is already true notifies nothing.
        /// </summary>
        private bool _isWindowsSelected;
        public bool IsWindowsSelected
        {
            get { return _isWindowsSelected; }
            set { SetProperty(ref _isWindowsSelected, value); }
        }

        private bool _isCpuSelected;
        public bool IsCpuSelected
        {
            get { return _isCpuSelected; }
            set { SetProperty(ref _isCpuSelected, value); }
        }

        private bool _isRamSelected;
        public bool IsRamSelected
        {
            get { return _isRamSelected; }
            set { SetProperty(ref _isRamSelected, value); }
        }

        private bool _isBaseBoardSelected;
        public bool IsBaseBoardSelected
        {
            get { return _isBaseBoardSelected; }
            set { SetProperty(ref _isBaseBoardSelected, value); }
        }

        private bool _isGpuSelected;
        public bool IsGpuSelected
        {
            get { return _isGpuSelected; }
            set { SetProperty(ref _isGpuSelected, value); }
        }

        private bool _isHddSelected;
        public bool IsHddSelected
        {
            get { return _isHddSelected; }
            set { SetProperty(ref _isHddSelected, value); }
        }

        private bool _isAudioSelected;
        public bool IsAudioSelected
        {
            get { return _isAudioSelected; }
            set { SetProperty(ref _isAudioSelected, value); }
        }

        private bool _isPeripheralsSelected;
        public bool IsPeripheralsSelected
        {
            get { return _isPeripheralsSelected; }
            set { SetProperty(ref _isPeripheralsSelected, value); }
        }

        private bool _isNetworkSelected;
        public bool IsNetworkSelected
        {
            get { return _isNetworkSelected; }
            set { SetProperty(ref _isNetworkSelected, value); }
        }

        private bool _isOpticalDrivesSelected;
        public bool IsOpticalDrivesSelected
        {
            get { return _isOpticalDrivesSelected; }
            set { SetProperty(ref _isOpticalDrivesSelected, value); }
        }

        /// <summary>
        /// The parameter is the exact, case-sensitive name of one of the Is...Selected properties,
        /// for example "IsCpuSelected".
        /// </summary>
        public DelegateCommand<string> SelectTabCommand { get; private set; }

        private void ExecuteSelectTabCommand(string param)
        {
            // A null or empty name selects nothing.
            if (string.IsNullOrEmpty(param))
                return;
            // Looks the name up among this instance's public properties; an unknown name yields
            // null and nothing happens. The found property is assigned true, so naming a property
            // that is not a bool makes SetValue throw.
            PropertyInfo pi = this.GetType().GetProperty(param);
            if (pi != null)
            {
                pi.SetValue(this, true);
            }
        }

        /// <summary>
        /// Always true, so this command never disables a bound tab control.
        /// </summary>
        private bool CanExecuteSelectTabCommand(string param)
        {
            return true;
        }




        #endregion

        #region SubViewModels
        /// <summary>
        /// Child view models, one per hardware category, each built in the constructor around the
        /// shared service.
        /// </summary>
        public GraphicsHMViewModel GraphicsVM { get; private set; }

        public HardDriveHMViewModel HardDriveVM { get; private set; }

        public MemoryHMViewModel MemoryVM { get; private set; }

        public MotherboardHMViewModel MotherboardVM { get; private set; }

        public NetworkHMViewModel NetworkVM { get; private set; }

        public OpticalDrivesHMViewModel OpticalDrivesVM { get; private set; }

        public OverviewHMViewModel OverviewVM { get; private set; }

        public PeripheralsHMViewModel PeripheralsVM { get; private set; }

        public ProcessorHMViewModel ProcessorVM { get; private set; }

        public SoundHMViewModel SoundVM { get; private set; }

        public WindowsHMViewModel WindowsVM { get; private set; }


        #endregion
    }
}
