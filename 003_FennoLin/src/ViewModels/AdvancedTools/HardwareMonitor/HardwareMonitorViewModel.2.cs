/*
 * View model for a hardware monitor screen with one child view model per hardware category and one
 * boolean flag per tab. The constructor builds every child with the same hardware monitor service
 * and creates SelectTabCommand before them. The command takes a property name and sets that
 * property to true through reflection. The command only sets a flag to true; it never clears the
 * others. Each flag raises PropertyChanged through SetProperty when its value changes. The child
 * view models are assigned only in the constructor, so a view reads them already set.
 */
using Prism.Mvvm;
using Services.Interfaces.HardwareMonitor;
using System;
using System.Collections.Generic;
using System.Linq;
using Prism.Commands;
using System.Reflection;

namespace FennoLin.ViewModels.AdvancedTools.HardwareMonitor
{
    public class HardwareMonitorViewModel : BindableBase
    {
        /// <summary>
        /// The same service instance is handed to every child view model.
        /// </summary>
        private IHardwareMonitorService _hardwareMonitorService;

        private bool _isWindowsSelected;

        public bool IsWindowsSelected
        {
            get { return _isWindowsSelected; }
            // Prism's SetProperty stores the value and raises PropertyChanged only when it differs
            // from the current one.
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
        /// The parameter is the exact name of a flag property, such as "IsCpuSelected".
        /// </summary>
        public DelegateCommand<string> SelectTabCommand
        {
            get;
            private set;
        }


        private void ExecuteSelectTabCommand(string param)
        {
            // A null or empty name is ignored.
            if (string.IsNullOrEmpty(param))
                return;

            // GetProperty matches public properties by exact, case-sensitive name on the runtime
            // type, and an unknown name returns null and is skipped. Example: "IsGpuSelected" sets
            // IsGpuSelected to true, which raises PropertyChanged if it was false. Naming a
            // property that is not bool, or one with a private setter such as GraphicsVM, makes
            // SetValue throw.
            PropertyInfo propertInfo = GetType().GetProperty(param);
            if (propertInfo != null)
            {
                propertInfo.SetValue(this, true);
            }
        }


        /// <summary>
        /// Always enabled, whatever the parameter.
        /// </summary>
        private bool CanExecuteSelectTabCommand(string param)
        {
            return true;
        }

        public GraphicsHMViewModel GraphicsVM
        {
            get;
            private set;
        }

        public HardDriveHMViewModel HardDriveVM
        {
            get;
            private set;
        }

        public MemoryHMViewModel MemoryVM
        {
            get;
            private set;
        }

        public MotherboardHMViewModel MotherboardVM
        {
            get;
            private set;
        }

        public NetworkHMViewModel NetworkVM
        {
            get;
            private set;
        }

        public OpticalDrivesHMViewModel OpticalDrivesVM
        {
            get;
            private set;
        }

        public OverviewHMViewModel OverviewVM
        {
            get;
            private set;
        }

        public PeripheralsHMViewModel PeripheralsVM
        {
            get;
            private set;
        }

        public ProcessorHMViewModel ProcessorVM
        {
            get;
            private set;
        }

        public SoundHMViewModel SoundVM
        {
            get;
            private set;
        }

        public WindowsHMViewModel WindowsVM
        {
            get;
            private set;
        }


        public HardwareMonitorViewModel(IHardwareMonitorService hardwareMonitorService)
        {
            this._hardwareMonitorService = hardwareMonitorService;

            // The command is created before the child view models.
            SelectTabCommand = new DelegateCommand<string>(ExecuteSelectTabCommand, CanExecuteSelectTabCommand);

            // Each child view model is created once here and never replaced, so these properties
            // raise no change notification.
            this.GraphicsVM = new GraphicsHMViewModel(hardwareMonitorService);
            this.HardDriveVM = new HardDriveHMViewModel(hardwareMonitorService);
            this.MemoryVM = new MemoryHMViewModel(hardwareMonitorService);
            this.MotherboardVM = new MotherboardHMViewModel(hardwareMonitorService);
            this.NetworkVM = new NetworkHMViewModel(hardwareMonitorService);
            this.OpticalDrivesVM = new OpticalDrivesHMViewModel(hardwareMonitorService);
            this.OverviewVM = new OverviewHMViewModel(hardwareMonitorService);
            this.PeripheralsVM = new PeripheralsHMViewModel(hardwareMonitorService);
            this.ProcessorVM = new ProcessorHMViewModel(hardwareMonitorService);
            this.SoundVM = new SoundHMViewModel(hardwareMonitorService);
            this.WindowsVM = new WindowsHMViewModel(hardwareMonitorService);
        }
    }
}
