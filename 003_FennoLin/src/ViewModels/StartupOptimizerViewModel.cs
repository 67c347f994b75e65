/*
 * Builds one startup-list view-model per source (Windows and six browsers), tracks which list is
 * current and which tab is highlighted, and fills every list in a single background load.
 * LoadItems loads each list in a fixed order and queues icon lookups back onto the UI thread. It
 * then writes per-source counts into the home tile it shares with the home view-model and, when
 * the report service asks for it, sends the disabled items. The tab flags and the current list are
 * set independently: ToggleSelectedTabCommand moves the highlight, while
 * SetCurrentAppStartupOptimizerViewModel picks the list from a header string.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Practices.ServiceLocation;
using Prism.Commands;
using Prism.Mvvm;
using Services.Definitions;
using Services.Interfaces;
using Services.Interfaces.StartupOptimizer;
using Services.Interfaces.Uninstaller;
using Services.Models;
using Services.Reporsitories.Interfaces;
using System.Windows;
using System.Windows.Input;
using Services;
using FennoLin.Interfaces;
using FennoLin.Interfaces.ViewModels;
using Services.Localization;

namespace FennoLin.ViewModels
{
    internal class StartupOptimizerViewModel : BindableBase, IStartupOptimizerViewModel
    {
        /// <summary>
        /// Backing field for CurrentAppStartupOptimizerViewModel; the constructor writes it
        /// directly, so the Windows list is current from the start without raising a change event.
        /// </summary>
        private IAppStartupOptimizerViewModel _currentAppStartupOptimizerViewModel;
        private readonly IStartupOptimizerReportService _startupOptimizerReportService;
        private readonly IHomeViewModel _homeViewModel;
        /// <summary>
        /// Taken from the Autofac container in the constructor rather than passed in as a
        /// parameter.
        /// </summary>
        private readonly ILog _logger;
        private readonly IUninstallerService _uninstallerService;

        /// <summary>
        /// The seven per-source view-models are created once in the constructor; the private
        /// setters mean nothing outside this class can swap them, so bindings keep pointing at the
        /// same instances.
        /// </summary>
        public AppStartupOptimizerViewModel WindowsStartupOptimizerViewModel { get; private set; }
        public AppStartupOptimizerViewModel ChromeStartupOptimizerViewModel { get; private set; }
        public AppStartupOptimizerViewModel FirefoxStartupOptimizerViewModel { get; private set; }
        public AppStartupOptimizerViewModel IEStartupOptimizerViewModel { get; private set; }

        /// <summary>
        /// Maps a tab header to its list and makes it current. The header arrives as object, so a
        /// non-string header and any string outside the seven cases both set the current list to
        /// null. Matching is exact and case-sensitive: "Windows" selects the Windows list, while
        /// "windows" clears the current list. Returns the value it stored so the caller can use it
        /// directly.
        /// </summary>
        public IAppStartupOptimizerViewModel SetCurrentAppStartupOptimizerViewModel(object header)
        {
            switch (header as string)
            {
                case "Windows":
                    CurrentAppStartupOptimizerViewModel = WindowsStartupOptimizerViewModel;
                    break;
                case "Chrome":
                    CurrentAppStartupOptimizerViewModel = ChromeStartupOptimizerViewModel;
                    break;
                case "Opera":
                    CurrentAppStartupOptimizerViewModel = OperaStartupOptimizerViewModel;
                    break;
                case "Firefox":
                    CurrentAppStartupOptimizerViewModel = FirefoxStartupOptimizerViewModel;
                    break;
                case "Edge":
                    CurrentAppStartupOptimizerViewModel = EdgeStartupOptimizerViewModel;
                    break;
                case "Internet Explorer":
                    CurrentAppStartupOptimizerViewModel = IEStartupOptimizerViewModel;
                    break;
                case "Brave":
                    CurrentAppStartupOptimizerViewModel = BraveStartupOptimizerViewModel;
                    break;
                default:
                    CurrentAppStartupOptimizerViewModel = null;
                    break;
            }

            return CurrentAppStartupOptimizerViewModel;
        }

        public AppStartupOptimizerViewModel OperaStartupOptimizerViewModel { get; private set; }
        public AppStartupOptimizerViewModel EdgeStartupOptimizerViewModel { get; private set; }
        public AppStartupOptimizerViewModel BraveStartupOptimizerViewModel { get; private set; }
        /// <summary>
        /// The setter goes through SetProperty, so PropertyChanged fires only when the reference
        /// actually changes.
        /// </summary>
        public IAppStartupOptimizerViewModel CurrentAppStartupOptimizerViewModel
        {
            get
            {
                return _currentAppStartupOptimizerViewModel;
            }

            set
            {
                SetProperty(ref _currentAppStartupOptimizerViewModel, value);
            }
        }

        /// <summary>
        /// Each source service is wrapped in its own AppStartupOptimizerViewModel, together with
        /// the interaction, reminder and files-repository dependencies that all seven lists share.
        /// </summary>
        public StartupOptimizerViewModel(IInteractionService userInteractionService,
            IStartupOptimizerWindowsService startupOptimizerWindowsService,
            IStartupOptimizerChromeService startupOptimizerChromeService,
            IStartupOptimizerFirefoxService startupOptimizerFirefoxService,
            IStartupOptimizerIEService startupOptimizerIEService,
            IReminderService reminderService,
            IStartupOptimizerFilesRepository startupOptimizerFilesRepository,
            IStartupOptimizerOperaService startupOptimizerOperaService,
            IStartupOptimizerEdgeService startupOptimizerEdgeService, 
            IStartupOptimizerReportService startupOptimizerReportService, IStartupOptimizerBraveService startupOptimizerBraveService, IHomeViewModel homeViewModel, IUninstallerService uninstallerService)
        {
            _uninstallerService = uninstallerService;
            // The three booleans differ per source. Windows is the only list built with all three
            // set, Edge is the only one with all three cleared, and every other browser passes
            // true, true, false. The last argument is the list's own name string.
            WindowsStartupOptimizerViewModel = new AppStartupOptimizerViewModel(userInteractionService, startupOptimizerWindowsService,
                reminderService, startupOptimizerFilesRepository, true, true, true,
                "Displays all programs set to run on Windows startup",
                "Disabling programs makes your PC startup faster",
                "Windows");
            ChromeStartupOptimizerViewModel = new AppStartupOptimizerViewModel(userInteractionService, startupOptimizerChromeService,
                reminderService, startupOptimizerFilesRepository, true, true, false,
                "Displays all programs set to run on Chrome",
                "Disabling programs makes Chrome faster",
                "Chrome");
            FirefoxStartupOptimizerViewModel = new AppStartupOptimizerViewModel(userInteractionService, startupOptimizerFirefoxService,
                reminderService, startupOptimizerFilesRepository, true, true, false,
                "Displays all programs set to run on Firefox",
                "Disabling programs makes Firefox faster",
                "FireFox");
            IEStartupOptimizerViewModel = new AppStartupOptimizerViewModel(userInteractionService, startupOptimizerIEService,
                reminderService, startupOptimizerFilesRepository, true, true, false,
                "Displays all programs set to run on Internet Explorer",
                "Disabling programs makes Internet Explorer faster",
                "Internet Explorer");
            OperaStartupOptimizerViewModel = new AppStartupOptimizerViewModel(userInteractionService, startupOptimizerOperaService,
                reminderService, startupOptimizerFilesRepository, true, true, false,
                "Displays all programs set to run on Opera",
                "Disabling programs makes Opera faster",
                "Opera");
            EdgeStartupOptimizerViewModel = new AppStartupOptimizerViewModel(userInteractionService, startupOptimizerEdgeService,
                reminderService, startupOptimizerFilesRepository, false, false, false,
                "Displays all programs set to run on Edge",
                "Disabling programs makes Edge faster",
                "Edge");
            BraveStartupOptimizerViewModel = new AppStartupOptimizerViewModel(userInteractionService, startupOptimizerBraveService,
                reminderService, startupOptimizerFilesRepository, true, true, false,
                "Displays all programs set to run on Brave",
                "Disabling programs makes Brave faster",
                "Brave");

            // A field write rather than the property, so no PropertyChanged is raised during
            // construction.
            _currentAppStartupOptimizerViewModel = WindowsStartupOptimizerViewModel;
            _startupOptimizerReportService = startupOptimizerReportService;
            _homeViewModel = homeViewModel;
            // Construction depends on ServiceLocator.Current already being set and on an Autofac
            // IContainer being resolvable from it.
            var container = ServiceLocator.Current.GetInstance<IContainer>();
            _logger = container.Resolve<ILog>();
            // Starts with the Windows tab highlighted, matching the Windows list chosen as current
            // above.
            IsWindowsSelected = true;
        }

        /// <summary>
        /// Runs the whole load on a thread-pool thread so the caller's UI thread stays free. The
        /// returned task completes after all seven lists are loaded, the tile is updated and any
        /// report is sent. Lists load one after another rather than in parallel, so a slow source
        /// delays every later source and the tile counts.
        /// </summary>
        public async Task LoadItems()
        {
            await Task.Run(async () =>
            {
                await WindowsStartupOptimizerViewModel.LoadItems();

                // Icon lookups are posted to the UI dispatcher with BeginInvoke and are not
                // awaited, so the loop only queues them and the icons can appear after this method
                // has moved on or finished. Windows items are looked up by File; the browser lists
                // below use IconPath.
                foreach (var item in WindowsStartupOptimizerViewModel.StartupItems)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        item.Icon = _uninstallerService.GetApplicationIcon(item.File);
                    }));
                }

                await ChromeStartupOptimizerViewModel.LoadItems();

                foreach (var item in ChromeStartupOptimizerViewModel.StartupItems)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        item.Icon = _uninstallerService.GetApplicationIcon(item.IconPath);
                    }));
                }

                await FirefoxStartupOptimizerViewModel.LoadItems();

                await IEStartupOptimizerViewModel.LoadItems();

                foreach (var item in IEStartupOptimizerViewModel.StartupItems)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        item.Icon = _uninstallerService.GetApplicationIcon(item.IconPath);
                    }));
                }

                await OperaStartupOptimizerViewModel.LoadItems();

                foreach (var item in OperaStartupOptimizerViewModel.StartupItems)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        item.Icon = _uninstallerService.GetApplicationIcon(item.IconPath);
                    }));
                }

                await EdgeStartupOptimizerViewModel.LoadItems();
                await BraveStartupOptimizerViewModel.LoadItems();

                foreach (var item in BraveStartupOptimizerViewModel.StartupItems)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        item.Icon = _uninstallerService.GetApplicationIcon(item.IconPath);
                    }));
                }

                // The tile object is shared with the home view-model. If nothing has created it
                // yet, a placeholder with loading text is made so the counts below have an object
                // to write into.
                if (_homeViewModel.Optimizer == null)
                {
                    _homeViewModel.Optimizer = new HomeNavigationItemViewModel
                    {
                        HeaderText = "Optimizer",
                        TextLineOne = "Run on Startup",
                        TextLineTwo = "loading...",
                        TextLineThree = "loading..."
                    };
                }

                // Counts are read only after every list has loaded. Example: 12 Windows programs
                // gives "Windows Programs: 12"; Chrome 2, Edge 1 and the other four browsers 0
                // gives "Browser Extensions: 3". Windows items never count toward the browser
                // total.
                _homeViewModel.Optimizer.TextLineTwo = "Windows Programs: " + WindowsStartupOptimizerViewModel.StartupItems.Count();
                var iEStartupItems = IEStartupOptimizerViewModel.StartupItems.Count();
                var chromeStartupItems = ChromeStartupOptimizerViewModel.StartupItems.Count();
                var firefoxStartupItems = FirefoxStartupOptimizerViewModel.StartupItems.Count();
                var operaStartupItems = OperaStartupOptimizerViewModel.StartupItems.Count();
                var edgeStartupItems = EdgeStartupOptimizerViewModel.StartupItems.Count();
                var braveStartupItems = BraveStartupOptimizerViewModel.StartupItems.Count();
                _homeViewModel.Optimizer.TextLineThree = "Browser Extensions: " + (iEStartupItems + chromeStartupItems + firefoxStartupItems + operaStartupItems + edgeStartupItems + braveStartupItems);

                // Only items that are disabled and carry a usable hash are reported; a null, empty
                // or "N/A" MD5Hash drops the item. Each source is filtered separately and passed
                // as its own list, in the order Windows, Chrome, Firefox, IE, Opera, Edge.
                if (_startupOptimizerReportService.ShoudSendOptimizerReport())
                {
                    // ToList runs each filter immediately, so the report receives fixed lists
                    // rather than queries that would be re-evaluated over the live collections.
                    await _startupOptimizerReportService.SendOptimizerReport(
                        WindowsStartupOptimizerViewModel.StartupItems.Where(s =>
                            s.Status == StartupItemStatus.Disabled && !string.IsNullOrEmpty(s.MD5Hash) &&
                            s.MD5Hash != "N/A").ToList(),
                        ChromeStartupOptimizerViewModel.StartupItems.Where(s =>
                            s.Status == StartupItemStatus.Disabled && !string.IsNullOrEmpty(s.MD5Hash) &&
                            s.MD5Hash != "N/A").ToList(),
                        FirefoxStartupOptimizerViewModel.StartupItems.Where(s =>
                            s.Status == StartupItemStatus.Disabled && !string.IsNullOrEmpty(s.MD5Hash) &&
                            s.MD5Hash != "N/A").ToList(),
                        IEStartupOptimizerViewModel.StartupItems.Where(s =>
                            s.Status == StartupItemStatus.Disabled && !string.IsNullOrEmpty(s.MD5Hash) &&
                            s.MD5Hash != "N/A").ToList(),
                        OperaStartupOptimizerViewModel.StartupItems.Where(s =>
                            s.Status == StartupItemStatus.Disabled && !string.IsNullOrEmpty(s.MD5Hash) &&
                            s.MD5Hash != "N/A").ToList(),
                        EdgeStartupOptimizerViewModel.StartupItems.Where(s =>
                            s.Status == StartupItemStatus.Disabled && !string.IsNullOrEmpty(s.MD5Hash) &&
                            s.MD5Hash != "N/A").ToList());
                }
            });
        }

        /// <summary>
        /// One flag per tab; ExecuteToggleSelectedTabCommand leaves at most one of them true.
        /// </summary>
        public bool IsWindowsSelected
        {
            get { return _isWindowsSelected; }
            set { SetProperty(ref _isWindowsSelected, value); }
        }

        public bool IsChromeSelected
        {
            get { return _isChromeSelected; }
            set { SetProperty(ref _isChromeSelected, value); }
        }

        public bool IsFireFoxSelected
        {
            get { return _isFireFoxSelected; }
            set { SetProperty(ref _isFireFoxSelected, value); }
        }

        public bool IsOperaSelected
        {
            get { return _isOperaSelected; }
            set { SetProperty(ref _isOperaSelected, value); }
        }

        public bool IsEdgeSelected
        {
            get { return _isEdgeSelected; }
            set { SetProperty(ref _isEdgeSelected, value); }
        }

        public bool IsIESelected
        {
            get { return _isIESelected; }
            set { SetProperty(ref _isIESelected, value); }
        }

        public bool IsServicesSelected
        {
            get { return _isServicesSelected; }
            set { SetProperty(ref _isServicesSelected, value); }
        }

        public bool IsBraveSelected
        {
            get { return _isBraveSelected; }
            set { SetProperty(ref _isBraveSelected, value); }
        }

        /// <summary>
        /// Plain auto-properties: unlike the tab flags, setting these raises no change
        /// notification.
        /// </summary>
        public bool IsServicesPopup { get; set; }
        public string SelectedServiceName { get; set; }

        /// <summary>
        /// Created on first read and cached, so every binding gets the same command instance.
        /// </summary>
        public ICommand ToggleSelectedTabCommand
        {
            get
            {
                return _toggleSelectedTabCommand ?? (_toggleSelectedTabCommand =
                           new DelegateCommand<string>(ExecuteToggleSelectedTabCommand));
            }
        }

        /// <summary>
        /// Clears every flag first so the previous tab is deselected, then sets only the flag named
        /// by the parameter. An unmatched parameter, including null, leaves all tabs deselected.
        /// Example: "opera" after "win" ends with only IsOperaSelected true. Toggling a tab does
        /// not change CurrentAppStartupOptimizerViewModel.
        /// </summary>
        private void ExecuteToggleSelectedTabCommand(string prop)
        {
            IsWindowsSelected = false;
            IsChromeSelected = false;
            IsFireFoxSelected = false;
            IsOperaSelected = false;
            IsEdgeSelected = false;
            IsIESelected = false;
            IsServicesSelected = false;
            IsBraveSelected = false;

            switch (prop)
            {
                case "win":
                    IsWindowsSelected = true;
                    break;
                case "chrome":
                    IsChromeSelected = true;
                    break;
                case "firefox":
                    IsFireFoxSelected = true;
                    break;
                case "opera":
                    IsOperaSelected = true;
                    break;
                case "ie":
                    IsIESelected = true;
                    break;
                case "edge":
                    IsEdgeSelected = true;
                    break;
                case "servies":
                    IsServicesSelected = true;
                    break;
                case "brave":
                    IsBraveSelected = true;
                    break;
            }
        }
        private bool _isWindowsSelected;
        private bool _isChromeSelected;
        private bool _isFireFoxSelected;
        private bool _isOperaSelected;
        private bool _isEdgeSelected;
        private bool _isIESelected;
        private bool _isServicesSelected;
        private bool _isBraveSelected;
        private DelegateCommand<string> _toggleSelectedTabCommand;
    }
}
