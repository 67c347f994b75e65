/*
 * Hosts the child view models of the tuneup area and tracks which of its six tabs is shown. The
 * constructor stores the injected services, selects the duplicate finder tab, and starts a
 * background task that builds the hardware monitor and duplicate finder view models. Those two
 * properties stay null until that task finishes, and the hardware view model is also handed to the
 * home view model. ToggleSelectedTabCommand clears every tab flag and then sets the one named by
 * its string parameter. IsTuneupResultScan and ShouldShowUpdateAfterOperation are plain flags read
 * by code outside this class; TuneupViewModel resolves this view model to read and clear the
 * latter.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using Autofac;
using Microsoft.Practices.ServiceLocation;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using FennoLin.Infrastructure;
using FennoLin.Interfaces.ViewModels;
using Services.Interfaces;
using Services.Interfaces.DuplicateFinder;
using Services.Interfaces.HardwareMonitor;
using Services.Interfaces.Uninstaller;
using FennoLin.ViewModels.AdvancedTools.HardwareMonitor;
using FennoLin.ViewModels.DuplicateFinder;

namespace FennoLin.ViewModels.Tuneup
{
    /// <summary>
    /// View model class for tuneup group
    /// </summary>
    public class TuneupGroupViewModel : BindableBase, ITuneupGroupViewModel
    {
        #region Private Fields

        private bool _uninstallerTabSelected;
        private bool _tuneupTabSelected;

        private readonly TuneupViewModel _tuneupViewModel;
        /// <summary>
        /// Assigned from the background task in InitHardwareVM, so it is null until that task has
        /// run.
        /// </summary>
        private HardwareMonitorViewModel _hardwareVM;
        private IUninstallViewModel _uninstallVM;
        private readonly IHardwareMonitorService _hardwareMonitorService;
        private readonly IUninstallerService _uninstallerService;
        private readonly IHomeViewModel _homeViewModel;
        private readonly IDuplicateFileScanService _duplicateFileScanService;
        /// <summary>
        /// Assigned on the same background task as the hardware view model, so it is also null
        /// right after construction.
        /// </summary>
        private DuplicateFinderViewModel _duplicateFinderVM;

        private readonly ILog _logger;
        #endregion Private Fields

        #region 'Constructor'

        /// <summary>
        /// Parameterized constructor
        /// </summary>
        /// <param name="tuneupViewModel"></param>
        /// <param name="uninstallerService"></param>
        /// <param name="hardwareMonitorService"></param>
        /// <param name="uninstallViewModel"></param>
        /// <param name="homeViewModel"></param>
        /// <param name="logger"></param>
        /// <param name="duplicateFileScanService"></param>
        public TuneupGroupViewModel(TuneupViewModel tuneupViewModel, IHardwareMonitorService hardwareMonitorService, IUninstallerService uninstallerService, IUninstallViewModel uninstallViewModel, IHomeViewModel homeViewModel, ILog logger, IDuplicateFileScanService duplicateFileScanService)
        {
            _tuneupViewModel = tuneupViewModel;
            _hardwareMonitorService = hardwareMonitorService;
            _uninstallerService = uninstallerService;
            _homeViewModel = homeViewModel;
            _duplicateFileScanService = duplicateFileScanService;
            _logger = logger;
            // The duplicate finder is the tab shown first; the remaining tab flags keep their
            // default of false.
            TuneupTabSelected = false;
            DuplicateFinderTabSelected = true;
            // Assigned through the property so that bindings receive a change notification.
            UninstallVM = uninstallViewModel;
            // Not awaited; the constructor returns before the hardware and duplicate finder view
            // models exist.
            InitHardwareVM();
        }

        private async void InitHardwareVM()
        {
            // The Task.Run result is not awaited, so the method returns at once and the
            // construction runs on a thread-pool thread.
            Task.Run(() =>
            {
                // Created off the UI thread; SetProperty raises PropertyChanged on that same
                // thread.
                HardwareVM = new HardwareMonitorViewModel(_hardwareMonitorService);
                // The home view model gets the same instance, so both show one hardware monitor.
                _homeViewModel.HardwareVM = HardwareVM;

                DuplicateFinderVM = new DuplicateFinderViewModel(_duplicateFileScanService);
            });
        }
        #endregion 'Constructor'

        #region Public Members
        /// <summary>
        /// Toggle selected tab property
        /// </summary>
        private DelegateCommand<string> _toggleSelectedTabCommand;
        /// <summary>
        /// Created on the first read and cached in the field after that.
        /// </summary>
        public ICommand ToggleSelectedTabCommand => _toggleSelectedTabCommand ?? (_toggleSelectedTabCommand = new DelegateCommand<string>(ExecuteToggleSelectedTabCommand));

        private bool _analyzerTabSelected;
        private bool _duplicateFinderTabSelected;
        private bool _softwareUpdaterTabSelected;
        private bool _driversUpdaterTabSelected;

        /// <summary>
        /// Delegate command implementation
        /// </summary>
        /// <param name="prop"></param>
        private void ExecuteToggleSelectedTabCommand(string prop)
        {
            // Toggle command based on selection
            AnalyzerTabSelected = false;
            UninstallerTabSelected = false;
            TuneupTabSelected = false;
            DuplicateFinderTabSelected = false;
            SoftwareUpdaterTabSelected = false;
            DriversUpdaterTabSelected = false;

            // A null or unknown parameter matches no case and leaves every tab unselected; for
            // example, "pc" selects the analyzer tab and "duplicate" selects the duplicate finder.
            switch (prop)
            {
                case "pc":
                    AnalyzerTabSelected = true;
                    break;

                case "uninstall":
                    UninstallerTabSelected = true;
                    break;

                case "tuneup":
                    TuneupTabSelected = true;
                    break;

                case "duplicate":
                    DuplicateFinderTabSelected = true;
                    break;

                case "softwareUpdater":
                    SoftwareUpdaterTabSelected = true;
                    break;

                case "driversUpdater":
                    DriversUpdaterTabSelected = true;
                    break;
            }
        }

        /// <summary>
        /// Tuneup view model property
        /// </summary>
        public ITuneupViewModel Tuneup => _tuneupViewModel;

        /// <summary>
        /// Hardware monitor view model property
        /// </summary>
        public HardwareMonitorViewModel HardwareVM
        {
            get
            {
                return _hardwareVM;
            }
            set
            {
                // SetProperty raises PropertyChanged only when the new value differs from the
                // stored one.
                SetProperty(ref _hardwareVM, value);
            }
        }

        /// <summary>
        /// Uninstall view model property
        /// </summary>
        public IUninstallViewModel UninstallVM
        {
            get
            {
                return _uninstallVM;
            }
            set
            {
                SetProperty(ref _uninstallVM, value);
            }
        }

        /// <summary>
        /// Duplicate Finder view model property
        /// </summary>
        public DuplicateFinderViewModel DuplicateFinderVM
        {
            get
            {
                return _duplicateFinderVM;
            }
            set
            {
                SetProperty(ref _duplicateFinderVM, value);
            }
        }

        /// <summary>
        /// Tuneup tab selected boolean property
        /// </summary>
        public bool TuneupTabSelected
        {
            // Selected by the "tuneup" parameter; the constructor sets it to false explicitly.
            get
            {
                return _tuneupTabSelected;
            }
            set
            {
                SetProperty(ref _tuneupTabSelected, value);
            }
        }

        /// <summary>
        /// Uninstaller tab selected boolean property
        /// </summary>
        public bool UninstallerTabSelected
        {
            // Selected by the "uninstall" parameter of ToggleSelectedTabCommand.
            get
            {
                return _uninstallerTabSelected;
            }
            set
            {
                SetProperty(ref _uninstallerTabSelected, value);
            }
        }

        /// <summary>
        /// Selected by the "pc" parameter of ToggleSelectedTabCommand.
        /// </summary>
        public bool AnalyzerTabSelected
        {
            get
            {
                return _analyzerTabSelected;
            }
            set
            {
                SetProperty(ref _analyzerTabSelected, value);
            }
        }

        /// <summary>
        /// Selected by the "duplicate" parameter, and true right after construction, which makes it
        /// the initial tab.
        /// </summary>
        public bool DuplicateFinderTabSelected
        {
            get
            {
                return _duplicateFinderTabSelected;
            }
            set
            {
                SetProperty(ref _duplicateFinderTabSelected, value);
            }
        }

        /// <summary>
        /// Selected by the "softwareUpdater" parameter of ToggleSelectedTabCommand.
        /// </summary>
        public bool SoftwareUpdaterTabSelected
        {
            get
            {
                return _softwareUpdaterTabSelected;
            }
            set
            {
                SetProperty(ref _softwareUpdaterTabSelected, value);
            }
        }

        /// <summary>
        /// Selected by the "driversUpdater" parameter of ToggleSelectedTabCommand.
        /// </summary>
        public bool DriversUpdaterTabSelected
        {
            get
            {
                return _driversUpdaterTabSelected;
            }
            set
            {
                SetProperty(ref _driversUpdaterTabSelected, value);
            }
        }

        /// <summary>
        /// Is results scan a tuneup results .. used to adjust the help text
        /// </summary>
        public bool IsTuneupResultScan { get; set; }

        /// <summary>
        /// do i need to show update after a post operation
        /// </summary>
        public bool ShouldShowUpdateAfterOperation { get; set; }
        #endregion
    }
}
