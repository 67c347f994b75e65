/*
 * Drives the uninstall screen: choosing which apps to list, filtering them, running uninstall,
 * repair or modify through the uninstaller service, and showing progress, results and leftover
 * files. Init loads installed Windows programs, and Metro apps when the OS version is at least
 * 6.2.9200, on a background task, and builds sorted collections and WPF views. SelectedMode and
 * SelectedOperation set the list and operation flags, and those flags set the view filters and the
 * command button text. StartUninstallCommand passes the selected models to the service. The
 * service's progress event then updates the progress fields, removes finished apps from the lists
 * and gathers leftovers that CleanLeftoversCommand hands to the shell's scan view model.
 */
using Autofac;
using Microsoft.Practices.ServiceLocation;
using Prism.Commands;
using Services;
using Services.Definitions;
using Services.Infrastructure;
using Services.Interfaces;
using Services.Interfaces.Uninstaller;
using Services.Model.Uninstaller;
using Services.Models;
using Services.Uninstaller;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;

using FennoLin.Interfaces.ViewModels;
using FennoLin.Utils;
using FennoLin.Views;
using System.IO;
using Newtonsoft.Json;
using Prism.Mvvm;

namespace FennoLin.ViewModels.Uninstall
{
    public class UninstallViewModel: BindableBase, IUninstallViewModel
    {
        /// <summary>
        /// Created at the start of an uninstall or leftover-clean run and set back to null when the
        /// run ends. CancelUninstallCommand cancels it and is enabled only while
        /// IsUninstallInProgress is true.
        /// </summary>
        private CancellationTokenSource _ctsUninstall;

        private bool isListTabSelected;
        private bool isProgressTabSelected;
        private bool isResultsTabSelected;
        private int currentApp;
        private string appName;
        private string appVersion;
        private int totalApps;
        private UninstallAppStatus status;
        private string currentUninstallAppStatus;
        private bool _windowsListSelected;
        private bool _metroListSelected;
        private bool _uninstallOperation;
        private bool _modifyOperation;
        private bool _repairOperation;
        private bool isUninstallInProgress;
        private string progressHeader;
        private string progressSubHeader;
        private bool _isUnusedAppsSelected;
        private ObservableCollection<object> selectedApps;
        private ListCollectionView installedAppsView;
        private ObservableCollection<InstalledAppViewModel> _installedApps;
        private ObservableCollection<InstalledAppViewModel> _mixedInstalledApps;
        private ObservableCollection<InstalledAppViewModel> _unusedApps;
        private ObservableCollection<InstalledAppViewModel> _installedMetroApps;
        private IUninstallerService _uninstallerService;
        private IUninstallerReportService _uninstallerReportService;
        private ILog _logger;
        private ListCollectionView installedMetroAppsView;
        private ListCollectionView unusedAppsView;
        private bool mixedListSelected;
        private string commandButtonContent;
        private int selectedMode;
        private UninstallOperationType _selectedAction;
        private Services.Uninstaller.Operation _selectedOperation;
        private bool _shouldShowProgramsBox;
        private bool isLoading;
        private bool _isUninstallingDone;
        private bool _showCleanLeftovers;
        private bool _isFullUninstall;
        private ObservableCollection<FileErrorItem> fileFixes;
        private string searchText;
        private InstalledAppViewModel currentUninstallApp;
        private ObservableCollection<UnisntalledAppViewModel> uninstalledApps;
        private string currentCleanFile;
        private bool showCleanItem;
        private bool showScanItem;

        /// <summary>
        /// Starts true, but the constructor overwrites it from the OS version before any list is
        /// loaded.
        /// </summary>
        private bool _shouldShowMetro = true;

        /// <summary>
        /// Setting WindowsListSelected runs ResetSelectedApps, which also creates
        /// StartUninstallCommand lazily. The operation defaults run while InstalledAppsView is
        /// still null, so no filter is set here; Init sets UninstallOperation again once the view
        /// exists.
        /// </summary>
        public UninstallViewModel(IUninstallerService uninstallerService, IUninstallerReportService uninstallerReportService, ILog logger)
        {
            _logger = logger;
            _logger.Error("[UninstallViewModel] Constructor called");

            ResetSelectedApps();

            WindowsListSelected = true;

            // Set data modes dictionary
            DataModes = new Dictionary<int, string>();
            // These keys must stay in step with the cases in the SelectedMode setter: 0 selects
            // unused apps, 1 the mixed list, 2 Windows programs and 3 Metro apps.
            DataModes.Add(0, "Unused Programs");
            DataModes.Add(1, "Windows and Metro Apps");
            DataModes.Add(2, "Windows Programs");
            DataModes.Add(3, "Metro Applications");

            Actions = new ObservableCollection<UninstallType>
            {
              new UninstallType { Key = "Full Uninstall", Value =  UninstallOperationType.FullUninstall },
              new UninstallType { Key = "Default Uninstaller", Value =  UninstallOperationType.DefaultUninstller }
            };


            // Full uninstall is the default; at start time IsFullUninstall is derived from this
            // value.
            SelectedAction = UninstallOperationType.FullUninstall;

            //Set operations dictionary
            Operations = new Dictionary<Services.Uninstaller.Operation, string>();
            Operations.Add(Services.Uninstaller.Operation.Uninstall, "Uninstall");
            Operations.Add(Services.Uninstaller.Operation.Modify, "Modify");
            Operations.Add(Services.Uninstaller.Operation.Repair, "Repair");
            // Runs the SelectedOperation setter: UninstallOperation becomes true, and Repair and
            // Modify are set false. Because the view is still null, the filter branch is skipped.
            SelectedOperation = Services.Uninstaller.Operation.Uninstall;


            // Metro lists are loaded and shown only on OS version 6.2.9200 or later; Init and the
            // refresh mode choice both read this flag.
            _shouldShowMetro = Environment.OSVersion.Version >= new Version(6, 2, 9200, 0);

            _uninstallerReportService = uninstallerReportService;
            _uninstallerService = uninstallerService;

            // Every progress report from UninstallApps arrives through this handler, which fills
            // the progress and results properties.
            _uninstallerService.UninstallAppsProgressUpdated += UninstallAppsProgressUpdated;

            // Sends a pending report, if the report service asks for one, synchronously while the
            // view model is being built.
            if(_uninstallerReportService.ShoudSendUninstallerReport()) _uninstallerReportService.SendUninstallerReport();
        }

        /// <summary>
        /// Inputs for ContextMenuUninstall: it does nothing unless IsContextMenuUninstall is true
        /// and this path is not empty.
        /// </summary>
        public string UninstallFilePath { get; set; }

        public bool IsContextMenuUninstall { get; set; }

        #region Properties 

        #region Apps lists

        #region Windows Programs
        public ObservableCollection<InstalledAppViewModel> InstalledApps
        {
            get { return _installedApps; }
            set { SetProperty(ref _installedApps, value); }
        }


        /// <summary>
        /// Stays null when Metro apps are not shown. Init and the progress handler use its null
        /// state to tell whether the Metro lists were loaded.
        /// </summary>
        public ObservableCollection<InstalledAppViewModel> MixedInstalledApps
        {
            get { return _mixedInstalledApps; }
            set { SetProperty(ref _mixedInstalledApps, value); }
        }

        /// <summary>
        /// View over InstalledApps. Its Filter combines the search text with MatchesOperation, so
        /// it hides programs that cannot be repaired or modified while those operations are
        /// selected.
        /// </summary>
        public ListCollectionView InstalledAppsView
        {
            get
            {
                return installedAppsView;
            }
            set
            {
                SetProperty(ref installedAppsView, value);
            }
        }
        #endregion

        #region Metro Apps
        public ObservableCollection<InstalledAppViewModel> InstalledMetroApps
        {
            get { return _installedMetroApps; }
            set { SetProperty(ref _installedMetroApps, value); }
        }


        public ListCollectionView InstalledMetroAppsView
        {
            get
            {
                return installedMetroAppsView;
            }
            set
            {
                SetProperty(ref installedMetroAppsView, value);
            }
        }

        #endregion

        #region Unused Apps

        public ObservableCollection<InstalledAppViewModel> UnusedApps
        {
            get { return _unusedApps; }
            set { SetProperty(ref _unusedApps, value); }
        }

        public ListCollectionView UnusedAppsView
        {
            get
            {
                return unusedAppsView;
            }
            set
            {
                SetProperty(ref unusedAppsView, value);
            }
        }
        #endregion

        /// <summary>
        /// Bound to the list's selected items. ResetSelectedApps replaces this collection rather
        /// than clearing it, and its CollectionChanged re-evaluates whether StartUninstallCommand
        /// can run.
        /// </summary>
        public ObservableCollection<object> SelectedApps
        {
            get
            {
                return selectedApps;
            }
            set
            {
                SetProperty(ref selectedApps, value);
            }
        }
        #endregion

        #region Flags

        public bool IsListTabSelected
        {
            get
            {
                return isListTabSelected;
            }
            set
            {
                SetProperty(ref isListTabSelected, value);
            }
        }

        public bool IsProgressTabSelected
        {
            get
            {
                return isProgressTabSelected;
            }
            set
            {
                SetProperty(ref isProgressTabSelected, value);
            }
        }

        public bool IsResultsTabSelected
        {
            get
            {
                return isResultsTabSelected;
            }
            set
            {
                SetProperty(ref isResultsTabSelected, value);
            }
        }

        #region List mode

        public bool WindowsListSelected
        {
            get
            {
                return _windowsListSelected;
            }

            // Any change of list mode clears the selection, so apps picked in one list cannot be
            // uninstalled while another list is shown.
            set
            {
                SetProperty(ref _windowsListSelected, value);
                ResetSelectedApps();
            }
        }

        public bool MetroListSelected
        {
            get
            {
                return _metroListSelected;
            }

            // Sets UninstallOperation to true on every assignment, including false. Because
            // SelectedMode clears this flag, any mode change resets the Windows view filter to
            // show all items and sets the button text to "Uninstall".
            set
            {
                SetProperty(ref _metroListSelected, value);
                UninstallOperation = true;
                ResetSelectedApps();
            }
        }

        public bool MixedListSelected
        {
            get
            {
                return mixedListSelected;
            }

            // Like MetroListSelected, this forces the uninstall operation and clears the selection
            // on every assignment.
            set
            {
                SetProperty(ref mixedListSelected, value);
                UninstallOperation = true;
                ResetSelectedApps();
            }
        }

        

        public bool IsUnusedAppsSelected
        {
            get
            {
                return _isUnusedAppsSelected;
            }

            set
            {
                SetProperty(ref _isUnusedAppsSelected , value);
                ResetSelectedApps();
            }
        }

        #endregion

        #region Operations

        public bool UninstallOperation
        {
            get
            {
                return _uninstallOperation;
            }

            // Only a true value with an existing view changes anything. The filter then accepts
            // every item, which also replaces any search filter.
            set
            {
                SetProperty(ref _uninstallOperation, value);

                if(value && InstalledAppsView != null)
                {
                    InstalledAppsView.Filter = delegate (object a)
                    {
                        return true;
                    };
                    CommandButtonContent = "Uninstall";
                }
            }
        }

        public bool ModifyOperation
        {
            get
            {
                return _modifyOperation;
            }

            // When true, this narrows the Windows view to apps whose CanModify is set. It needs
            // InstalledAppsView to have been built by Init. A false value changes only the flag.
            set
            {
                SetProperty(ref _modifyOperation, value);

                if(value)
                {
                    InstalledAppsView.Filter = delegate (object a)
                    {
                        // Every item in InstalledAppsView is an InstalledAppViewModel, because
                        // Init builds the view from InstalledApps.
                        return (a as InstalledAppViewModel).CanModify;
                    };

                    CommandButtonContent = "Modify";
                }
            }
        }
        public bool RepairOperation
        {
            get
            {
                return _repairOperation;
            }

            // Same pattern as ModifyOperation, but it keeps only apps with CanRepair set.
            set
            {
                SetProperty(ref _repairOperation, value);


                if (value)
                {
                    InstalledAppsView.Filter = delegate (object a)
                    {
                        return (a as InstalledAppViewModel).CanRepair;
                    };

                    CommandButtonContent = "Repair";
                }
            }
        }

        public string CommandButtonContent
        {
            get
            {
                return commandButtonContent;
            }
            set
            {
                SetProperty(ref commandButtonContent, value);
            }
        }

        #endregion

        #region Comboboxes

        public Dictionary<int, string> DataModes { get; set; }

        public Dictionary<Services.Uninstaller.Operation, string> Operations { get; set; }

        public ObservableCollection<UninstallType> Actions { get; set; }


        public int SelectedMode
        {
            get
            {
                return selectedMode;
            }
            set
            {
                // All four list flags are cleared first, then exactly one is set for values 0 to
                // 3. For example, 3 sets MetroListSelected. Any other value leaves all four flags
                // false. Each flag setter clears the selection.
                SetProperty(ref selectedMode, value);

                WindowsListSelected = false;
                MetroListSelected = false;
                MixedListSelected = false;
                IsUnusedAppsSelected = false;

                switch (value)
                {
                    case 0: IsUnusedAppsSelected = true; break;
                    case 1: MixedListSelected = true; break;
                    case 2: WindowsListSelected = true; break;
                    case 3: MetroListSelected = true; break;
                    
                    default: break;
                }
            }
        }

        public UninstallOperationType SelectedAction
        {
            get
            {
                return _selectedAction;
            }

            set
            {
                SetProperty(ref _selectedAction, value);
            }
        }

        public Services.Uninstaller.Operation SelectedOperation
        {
            get
            {
                return _selectedOperation;
            }

            set
            {
                // For the three known operations, exactly one operation flag ends up true. Setters
                // that receive false do nothing to the filter, so the filter and button text come
                // from the flag that is set to true. For example, Repair leaves a CanRepair filter
                // and "Repair".
                SetProperty(ref _selectedOperation, value);

                switch (value)
                {
                    case Services.Uninstaller.Operation.Uninstall:
                        UninstallOperation = true;
                        RepairOperation = false;
                        ModifyOperation = false;
                        break;

                    case Services.Uninstaller.Operation.Repair:
                        UninstallOperation = false;
                        RepairOperation = true;
                        ModifyOperation = false;
                        break;

                    case Services.Uninstaller.Operation.Modify:
                        UninstallOperation = false;
                        RepairOperation = false;
                        ModifyOperation = true;
                        break;

                    default: break;
                }
            }
        }
        #endregion

        public bool ShouldShowProgramsBox
        {
            get
            {
                return _shouldShowProgramsBox;
            }

            set
            {
                SetProperty(ref _shouldShowProgramsBox, value);
            }
        }

        public bool ShouldShowMetro
        {
            get
            {
                return _shouldShowMetro;
            }

            set
            {
                SetProperty(ref _shouldShowMetro, value);
            }
        }

        public bool IsLoading
        {
            get
            {
                return isLoading;
            }

            set
            {
                SetProperty(ref isLoading, value);
            }
        }

        public bool IsUninstallingDone
        {
            get
            {
                return _isUninstallingDone;
            }

            set
            {
                SetProperty(ref _isUninstallingDone, value);
            }
        }

        public bool ShowCleanLeftovers
        {
            get
            {
                return _showCleanLeftovers;
            }

            set
            {
                SetProperty(ref _showCleanLeftovers, value);
            }
        }

        public bool IsFullUninstall
        {
            get
            {
                return _isFullUninstall;
            }

            set
            {
                SetProperty(ref _isFullUninstall, value);
            }
        }

        /// <summary>
        /// Holds leftover items gathered while cleaning, or decoded from JSON in
        /// StartLeftoverClean. Each run starts it as a new empty collection.
        /// </summary>
        public ObservableCollection<FileErrorItem> UninstallLeftovers
        {
            get
            {
                return fileFixes;
            }

            set
            {
                SetProperty(ref fileFixes, value);
            }
        }

        /// <summary>
        /// When set, ContextMenuUninstall shows the new-version popup once at the end and then
        /// clears this flag.
        /// </summary>
        public bool ShouldShowUpdateAfterOperation { get; set; }
        #region Search

        public string SearchText
        {
            get { return searchText; }
            set
            {
                SetProperty(ref searchText, value);

                // Filtering starts only once the text is longer than three characters. For
                // example, "chro" (4) filters, while "chr" or an empty string restores the
                // unfiltered views. Matching is a case-insensitive substring test on Name.
                if (!String.IsNullOrEmpty(searchText) && searchText.Length > 3)
                {
                    var p = new Predicate<object>(a =>
                    {
                        var appModel = a as InstalledAppViewModel;
                        // Items that are not app view models never match the search.
                        if (appModel == null) return false;
                        {
                            // Reads the SearchText property each time the filter runs, so the
                            // predicate always uses the current text.
                            return appModel.Name.ToLower().Contains(SearchText.ToLower());
                        }
                    });

                    // The Windows view also keeps the repair or modify restriction. The Metro and
                    // unused views filter by name only. The Metro view may not exist when Metro
                    // apps are not shown.
                    InstalledAppsView.Filter = a => p(a) && MatchesOperation(a);
                    if (installedMetroAppsView != null)
                        installedMetroAppsView.Filter = p;
                    UnusedAppsView.Filter = p;
                }
                else
                {
                    // With no active search, the Windows view falls back to the operation filter
                    // alone, and the other views show everything.
                    InstalledAppsView.Filter = MatchesOperation;
                    if (installedMetroAppsView != null)
                        installedMetroAppsView.Filter = null;
                    UnusedAppsView.Filter = null;
                }
            }
        }

        #endregion
        #endregion

        #region Progress
        #region Progress Bar

        /// <summary>
        /// TotalApps and CurrentAppIndex are copied from each progress event to drive the progress
        /// bar.
        /// </summary>
        public int TotalApps
        {
            get
            {
                return totalApps;
            }
            set
            {
                SetProperty(ref totalApps, value);
            }
        }

        public int CurrentAppIndex
        {
            get
            {
                return currentApp;
            }
            set
            {
                SetProperty(ref currentApp, value);
            }
        }

        #endregion

        public string AppName
        {
            get
            {
                return appName;
            }
            set
            {
                SetProperty(ref appName, value);
            }
        }

        public string AppVersion
        {
            get
            {
                return appVersion;
            }
            set
            {
                SetProperty(ref appVersion, value);
            }
        }

        public string CurrentUninstallAppStatus
        {
            get
            {
                return currentUninstallAppStatus;
            }
            set
            {
                SetProperty(ref currentUninstallAppStatus, value);
            }
        }

        public bool IsUninstallInProgress
        {
            get
            {
                return isUninstallInProgress;
            }
            set
            {
                // The Done and Cancel commands depend on this flag in their CanExecute checks.
                // Raising CanExecuteChanged here is what enables or disables their buttons when a
                // run starts or ends.
                SetProperty(ref isUninstallInProgress, value);

                DoneUninstallCommand.RaiseCanExecuteChanged();
                CancelUninstallCommand.RaiseCanExecuteChanged();
            }
        }

        public string ProgressHeader
        {
            get
            {
                return progressHeader;
            }
            set
            {
                SetProperty(ref progressHeader, value);
            }
        }

        public string ProgressSubHeader
        {
            get
            {
                return progressSubHeader;
            }
            set
            {
                SetProperty(ref progressSubHeader, value);
            }
        }

        public UninstallAppStatus Status
        {
            get
            {
                return status;
            }
            set
            {
                SetProperty(ref status, value);
            }
        }
        #endregion

        #region Results

        /// <summary>
        /// The InstalledAppViewModel for the app named in the latest progress event. The progress
        /// handler looks it up and uses it to remove finished apps from the lists.
        /// </summary>
        public InstalledAppViewModel CurrentUninstallApp
        {
            get
            {
                return currentUninstallApp;
            }
            set
            {
                SetProperty(ref currentUninstallApp, value);
            }
        }

        /// <summary>
        /// One row per app in the current run. The progress handler finds a row by name and copies
        /// its status.
        /// </summary>
        public ObservableCollection<UnisntalledAppViewModel> UninstalledApps
        {
            get
            {
                return uninstalledApps;
            }
            set
            {
                SetProperty(ref uninstalledApps, value);
            }
        }


        public string CurrentCleanFile
        {
            get
            {
                return currentCleanFile;
            }
            set
            {
                SetProperty(ref currentCleanFile, value);
            }
        }

        public bool ShowCleanItem
        {
            get
            {
                return showCleanItem;
            }
            set
            {
                SetProperty(ref showCleanItem, value);
            }
        }

        public bool ShowScanItem
        {
            get
            {
                return showScanItem;
            }
            set
            {
                SetProperty(ref showScanItem, value);
            }
        }

        #endregion
        #endregion

        /// <summary>
        /// Shows the leftovers of an app that has already been uninstalled. leftoverJson is Base64
        /// text holding UTF-8 JSON for a list of FileErrorItem. The method switches to the progress
        /// tab and shows one result row marked Uninstalled. It decodes the leftovers, reloads the
        /// lists, picks a list mode and then clears the in-progress flag. If decoding fails, the
        /// exception goes to the crash reporter as a warning and UninstallLeftovers stays the empty
        /// collection set at the start.
        /// </summary>
        public async void StartLeftoverClean(string appName, string appVersion, string leftoverJson)
        {
            _ctsUninstall = new CancellationTokenSource();

            UninstallLeftovers = new ObservableCollection<FileErrorItem>();
            UninstalledApps = new ObservableCollection<UnisntalledAppViewModel>
            {
                new UnisntalledAppViewModel
                {
                    Name = appName,
                    Status = UninstallAppStatus.Uninstalled
                }
            };
            IsUninstallInProgress = true;
            IsListTabSelected = false;
            IsResultsTabSelected = false;
            IsProgressTabSelected = true;
            IsUninstallingDone = false;
            IsFullUninstall = false;

            //Logger
            var container = ServiceLocator.Current.GetInstance<IContainer>();
            var logger = container.Resolve<ILog>();
            var settings = container.Resolve<IApplicationSettings>();

            try
            {
                var base64EncodedBytes = System.Convert.FromBase64String(leftoverJson);
                var str = System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
                // FromBase64String, GetString or DeserializeObject can throw here. The catch block
                // below keeps the method running.
                UninstallLeftovers = new ObservableCollection<FileErrorItem>(JsonConvert.DeserializeObject<List<FileErrorItem>>(str));
            }
            catch (Exception ex)
            {
                ex.Data.Add("METHOD", "StartLeftoverClean");
                CrashReporter.Report(ex, SharpRaven.Data.ErrorLevel.Warning); 
            }

            // Set regardless of whether decoding produced any items.
            ShowCleanLeftovers = true;

            ResetSelectedApps();
            // Init replaces every list and view, so the list mode is chosen only after it has
            // finished.
            await Init();

            // Mode 0 is the unused-apps list; mode 2 is the Windows programs list, used when Metro
            // apps are not shown.
            if (ShouldShowMetro)
            {
                SelectedMode = 0;
            }
            else
            {
                SelectedMode = 2;
            }

            ShouldShowProgramsBox = true;

            IsUninstallInProgress = false;


            _ctsUninstall = null;
        }

        /// <summary>
        /// Uninstalls the program that owns UninstallFilePath. A program matches when its install
        /// location, or the folder of its existing uninstaller executable, equals the folder
        /// holding that file. Only the first match in name order is selected and started. Each of
        /// the three exits clears IsContextMenuUninstall and shows the update popup once if it is
        /// pending. Any exception is logged and not rethrown.
        /// </summary>
        public async void ContextMenuUninstall()
        {
            if (!IsContextMenuUninstall || String.IsNullOrEmpty(UninstallFilePath))
                return;

            // Lists are loaded here only if no Init has run yet. ExecuteRefreshCommand calls this
            // method after its own Init, so in that path the load is skipped.
            if (InstalledApps == null)
               await Init();

            try
            {

                // A missing file is reported to the user before any list search.
                if (!File.Exists(UninstallFilePath))
                {
                    FennolinMessageBox.ShowDialog("Application not found!", "We were not able to find application, associated with:", UninstallFilePath);
                    IsContextMenuUninstall = false;

                    if (ShouldShowUpdateAfterOperation)
                    {
                        ViewsUtils.ShowNewVersionAvailablePopupView(false, "Scan and cleaning complete!", "right-click-uninstall");
                        ShouldShowUpdateAfterOperation = false;
                    }

                    return;
                }

                var info = new FileInfo(UninstallFilePath);
                var filedir = info.DirectoryName;

                foreach (var app in InstalledApps)
                {
                    // The uninstaller's folder is used only when that executable exists. The
                    // comparison below is plain string equality, so paths must match exactly,
                    // including case.
                    var uninstalldir = File.Exists(app.Model.UninstallInfo.UninstallExePath) ? new FileInfo(app.Model.UninstallInfo.UninstallExePath).DirectoryName : null;

                    if (app.InstallLocation == filedir
                        || (File.Exists(app.Model.UninstallInfo.UninstallExePath) && uninstalldir == filedir))
                    {
                        // The list was loaded before this point, so SelectedApps already exists
                        // and adding to it re-evaluates the command's CanExecute.
                        SelectedApps.Add(app);

                        // ExecuteStartUninstallCommand is async void, so the uninstall may still
                        // be running when the lines below clear the flag and show the popup.
                        StartUninstallCommand.Execute();

                        IsContextMenuUninstall = false;
                        if (ShouldShowUpdateAfterOperation)
                        {
                            ViewsUtils.ShowNewVersionAvailablePopupView(false, "Scan and cleaning complete!", "right-click-uninstall");
                            ShouldShowUpdateAfterOperation = false;
                        }

                        return;
                    }
                }


                // Reached when no installed program's folder matched the file's folder.
                FennolinMessageBox.ShowDialog("Application not found!", "We were not able to find application, associated with:", UninstallFilePath);
                IsContextMenuUninstall = false;

                if (ShouldShowUpdateAfterOperation)
                {
                    ViewsUtils.ShowNewVersionAvailablePopupView(false, "Scan and cleaning complete!", "right-click-uninstall");
                    ShouldShowUpdateAfterOperation = false;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("[UninstallViewModel] ContextMenuUninstall failed: " + ex.Message);
            }
        }

        #region Commands

        #region StartUninstallCommand
        private DelegateCommand _startUninstallCommand;
        /// <summary>
        /// Created lazily on first use; the constructor already triggers this through
        /// ResetSelectedApps.
        /// </summary>
        public DelegateCommand StartUninstallCommand =>
                   _startUninstallCommand ??
                   (_startUninstallCommand = new DelegateCommand(ExecuteStartUninstallCommand, CanExecuteStartUninstallCommand));

        /// <summary>
        /// Runs the uninstaller service over the selected apps and waits for the whole batch. The
        /// global APP_IDLE flag is false for the duration of the run. Result rows start as
        /// WaitingToUninstall and are updated by the progress handler. The leftover offer appears
        /// afterwards only if leftovers were collected and full uninstall was not selected.
        /// </summary>
        async void ExecuteStartUninstallCommand()
        {
            Services.Definitions.Constants.APP_IDLE = false;

            _ctsUninstall = new CancellationTokenSource();

            UninstallLeftovers = new ObservableCollection<FileErrorItem>();

            IsUninstallInProgress = true;
            IsListTabSelected = false;
            IsResultsTabSelected = false;
            IsProgressTabSelected = true;
            IsUninstallingDone = false;
            ShowCleanLeftovers = false;
            IsFullUninstall = false;

            // Uninstall is the default. Repair overrides it, and Modify is checked last, so if
            // both flags were true the result would be Modify.
            var operation = Services.Uninstaller.Operation.Uninstall;
            if (RepairOperation)
            {
                operation = Services.Uninstaller.Operation.Repair;
            }

            if (ModifyOperation)
            {
                operation = Services.Uninstaller.Operation.Modify;
            }

            // Every selected item must be an InstalledAppViewModel; any other object would make
            // this cast return null and throw when Model is read.
            var apps = SelectedApps.Select(a => (a as InstalledAppViewModel).Model).ToList();

            UninstalledApps = new ObservableCollection<UnisntalledAppViewModel>(apps.Select(a => new UnisntalledAppViewModel
            {
                Name = a.Name,
                Status = UninstallAppStatus.WaitingToUninstall
            }));

            // The programs box is shown during the run only for batches of more than one app, and
            // it is shown again unconditionally once the run ends.
            ShouldShowProgramsBox = apps.Count > 1;
            IsFullUninstall = SelectedAction == UninstallOperationType.FullUninstall;

            //Logger
            var container = ServiceLocator.Current.GetInstance<IContainer>();
            var logger = container.Resolve<ILog>();
            var settings = container.Resolve<IApplicationSettings>();

            // The last argument is called when a program's default uninstaller fails. It shows a
            // confirmation dialog on the UI thread through Dispatcher.Invoke and blocks until the
            // dialog closes. It returns true only for OK, which lets the service go on with forced
            // removal.
            await _uninstallerService.UninstallApps(apps, operation, SelectedAction, _ctsUninstall.Token, logger, settings, () =>
            {
                bool retVal = false;

                Application.Current.Dispatcher.Invoke((Action)delegate
                {
                    var dialogResult = FennolinMessageBox.ShowDialog("Program Uninstaller Failed", 
                         "The program's default uninstaller failed and nothing was uninstalled. ",
                         "Would you like DraleRel to forcibly remove the program's files and all leftover files?",
                         FennoLinMessageBoxType.OKCancel);

                    retVal = dialogResult == FennoLinMessageBoxResult.OK;
                });

                return retVal;
            });

            ShouldShowProgramsBox = true;

            IsUninstallInProgress = false;

            IsUninstallingDone = true;

            // UninstallLeftovers is filled by the Cleaning progress events during the await above.
            if (UninstallLeftovers.Count > 0 && !IsFullUninstall)
            {
                ShowCleanLeftovers = true;
            }

            Services.Definitions.Constants.APP_IDLE = true;

            _ctsUninstall = null;
        }

        /// <summary>
        /// Enabled only with at least one selected item. ResetSelectedApps and SelectionChanged
        /// raise CanExecuteChanged so this check is run again.
        /// </summary>
        bool CanExecuteStartUninstallCommand()
        {
            return SelectedApps.Count > 0;
        }
        #endregion

        #region CancelUninstallCommand
        /// <summary>
        /// Cancels the uninstall
        /// </summary>
        private DelegateCommand _cancelUninstallCommand;
        public DelegateCommand CancelUninstallCommand =>
                   _cancelUninstallCommand ??
                   (_cancelUninstallCommand = new DelegateCommand(ExecuteCncelUninstallCommand, CanExecuteCncelUninstallCommand));

        /// <summary>
        /// Signals the token passed to UninstallApps; how quickly the run stops depends on the
        /// service. The command is enabled only while a run is in progress.
        /// </summary>
        void ExecuteCncelUninstallCommand()
        {
            _ctsUninstall.Cancel();
        }

        bool CanExecuteCncelUninstallCommand()
        {
            return IsUninstallInProgress;
        }
        #endregion

        #region DoneUninstallCommand
        /// <summary>
        /// Closes app results
        /// </summary>
        private DelegateCommand _doneUninstallCommand;
        public DelegateCommand DoneUninstallCommand =>
                   _doneUninstallCommand ??
                   (_doneUninstallCommand = new DelegateCommand(ExecuteDoneUninstallCommand, CanExecuteDoneUninstallCommand));

        /// <summary>
        /// Returns to the list tab and clears every progress and result flag. It is disabled while
        /// a run is in progress. CleanLeftoversCommand also calls it after handing the leftovers to
        /// the scan view.
        /// </summary>
        void ExecuteDoneUninstallCommand()
        {
            IsUninstallInProgress = false;
            IsListTabSelected = true;
            IsResultsTabSelected = false;
            IsProgressTabSelected = false;
            IsUninstallingDone = false;
            ShowCleanLeftovers = false;
            IsFullUninstall = false;
        }

        bool CanExecuteDoneUninstallCommand()
        {
            return !IsUninstallInProgress;
        }
        #endregion

        #region RefreshCommand
        /// <summary>
        /// Refreshes the list
        /// </summary>
        private DelegateCommand _refreshCommand;
        public DelegateCommand RefreshCommand =>
                   _refreshCommand ??
                   (_refreshCommand = new DelegateCommand(ExecuteRefreshCommand));

        /// <summary>
        /// Reloads all lists and picks a default mode. It does nothing while the progress tab is
        /// shown, so the lists are not rebuilt during an operation.
        /// </summary>
        async void ExecuteRefreshCommand()
        {
            if(IsProgressTabSelected) return;

            IsLoading = true;
            ResetSelectedApps();

            await Init();

            // When Metro apps are supported, it opens the unused list if there are unused apps and
            // otherwise the mixed list (mode 1). Without Metro support it uses mode 2, Windows
            // programs.
            if (ShouldShowMetro)
            {
                if(UnusedApps != null && UnusedApps.Count > 0)
                {
                    SelectedMode = 0;
                }
                else
                {
                    SelectedMode = 1;
                }
                
                
            }
            else
            {
                SelectedMode = 2;
            }
            
            
            IsListTabSelected = true;

            IsLoading = false;

            // A pending context-menu uninstall runs after the refresh. Because InstalledApps is
            // now loaded, it does not run Init a second time.
            if (IsContextMenuUninstall) ContextMenuUninstall();
        }
        #endregion

        #region ShowInfoCommand
        /// <summary>
        /// Shows information about an option
        /// </summary>
        private DelegateCommand<string> _showInfoCommand;
        public DelegateCommand<string> ShowInfoCommand =>
                   _showInfoCommand ??
                   (_showInfoCommand = new DelegateCommand<string>(ExecuteShowInfoCommand));

        /// <summary>
        /// The parameter picks one of three explanation dialogs; any other value does nothing.
        /// </summary>
        void ExecuteShowInfoCommand(string button)
        {
            switch (button)
            {
                case "display":

                    FennolinMessageBox.ShowDialog("Display", "", "Windows Programs displays all programs installed on your Windows operating system.\n\nUWP Apps or Metro apps are downloaded from the Windows Store.",
                        FennoLinMessageBoxType.OK, "OK", false, false, "", null, 600, 240);
                    break;
                case "action":

                    FennolinMessageBox.ShowDialog("Uninstall", "", "Full uninstall runs the selected program's default uninstaller. If the program's uninstaller fails, DraleRel will forcibly remove the program and all leftover files.\n\nDefault Uninstall runs the program's default uninstaller.",
                        FennoLinMessageBoxType.OK, "OK", false, false, "", null, 600, 260);
                    break;
                case "uninstall":


                    FennolinMessageBox.ShowDialog("Action", "", "Uninstall removes the program from your computer.\n\nRepair fixes problems in the programs uninstaller. If the program has bugs or cannot be uninstalled this can fix the issue so the uninstall can run correctly. Not all programs offer this feature.\n\nModify can change the programs settings. Not all programs offer this feature.",
                        FennoLinMessageBoxType.OK, "OK", false, false, "", null, 600, 340);
                    break;
            }
            

            
        }
        #endregion

        #region CleanLeftoversCommand
        private DelegateCommand _cleanLeftoversCommand;
        public DelegateCommand CleanLeftoversCommand =>
                   _cleanLeftoversCommand ??
                   (_cleanLeftoversCommand = new DelegateCommand(ExecuteCleanLeftoversCommand));

        /// <summary>
        /// Hands the collected leftovers to the shell's scan view model and closes the results
        /// here. For an entry whose FileName is an existing file, FileName is split into the bare
        /// file name and its folder. Folders and missing paths are passed on unchanged. The shell
        /// is then switched to its scan tab with the results already marked as scanned, and the
        /// simple-deletion shred type is passed along.
        /// </summary>
        void ExecuteCleanLeftoversCommand()
        {
            var container = ServiceLocator.Current.GetInstance<IContainer>();
            var shellVM   = container.Resolve<IShellViewModel>();

            foreach (var item in UninstallLeftovers)
            {
                
                if (File.Exists(item.FileName))
                {
                    
                    var info = new FileInfo(item.FileName);
                    item.FileName = info.Name;
                    item.FolderName = info.DirectoryName;
                    
                }
            }

            shellVM.IsScanTabSelected = true;
            shellVM.ScanRepairVM.IsScanningCompleted = true;
            shellVM.ScanRepairVM.SetScanResults(UninstallLeftovers.ToList(), true, ShredType.SimpleDeletion, true);

            // Resets this view to the list tab, because the user now continues from the scan tab.
            DoneUninstallCommand.Execute();
        }

        #endregion

        #endregion

        /// <summary>
        /// Detaching the handler from the old collection before replacing it stops an old
        /// collection that is still bound from enabling the command. The command is re-evaluated
        /// against the new, empty selection, which disables it.
        /// </summary>
        private void ResetSelectedApps()
        {
            if (SelectedApps != null)
                SelectedApps.CollectionChanged -= SelectionChanged;

            SelectedApps = new ObservableCollection<object>();

            SelectedApps.CollectionChanged += SelectionChanged;

            StartUninstallCommand.RaiseCanExecuteChanged();
        }

        private void SelectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            StartUninstallCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Used as the Windows view filter. Under Modify or Repair, non-app items are rejected and
        /// apps need CanModify or CanRepair. Under Uninstall, every item passes.
        /// </summary>
        private bool MatchesOperation(object a)
        {
            var appModel = a as InstalledAppViewModel;
            if (ModifyOperation) return appModel != null && appModel.CanModify;
            if (RepairOperation) return appModel != null && appModel.CanRepair;
            return true;
        }

        /// <summary>
        /// Runs on a thread-pool thread, so that the service calls and sorting stay off the UI
        /// thread. The ListCollectionView objects are created through Dispatcher.Invoke, because
        /// WPF views belong to the UI thread. Every collection and view is replaced, not updated in
        /// place. Callers await the returned task before choosing a list mode.
        /// </summary>
        public Task Init()
        {

            return Task.Run(delegate
            {
                var installedApps = _uninstallerService.GetInstalledApps().Select(a => new InstalledAppViewModel(a, _uninstallerService))
                    .OrderBy(a => a.Name)
                    .ToList();

                InstalledApps = new ObservableCollection<InstalledAppViewModel>(installedApps);
                Application.Current.Dispatcher.Invoke((Action)delegate
                {
                    InstalledAppsView = new ListCollectionView(InstalledApps);
                    // Building a new view drops any earlier filter. This call installs the
                    // accept-all filter and restores the "Uninstall" button text.
                    UninstallOperation = true;
                });

                if (ShouldShowMetro)
                {
                    var metroApps = _uninstallerService.GetInstalledMetroApps().Select(a => new InstalledAppViewModel(a, _uninstallerService))
                        .OrderBy(a => a.Name)
                        .ToList();

                    InstalledMetroApps = new ObservableCollection<InstalledAppViewModel>(metroApps);
                    Application.Current.Dispatcher.Invoke((Action)delegate
                    {
                        InstalledMetroAppsView = new ListCollectionView(InstalledMetroApps);
                    });

                    //Lists Selection
                    var both = installedApps;
                    // The mixed list is the Windows list plus the Metro list, sorted again by
                    // name.
                    both.AddRange(metroApps);

                    MixedInstalledApps = new ObservableCollection<InstalledAppViewModel>(both.OrderBy(a => a.Name).ToList());

                }

                //Init Unused Prgorams
                var unused = InstalledApps.Where(a =>
                                 {
                                     // An app counts as unused when it was last used more than six
                                     // months before the moment Init runs. For example, an app
                                     // last used seven months ago is included, and one used five
                                     // months ago is not.
                                     return a.LastUsedTime < DateTime.Now.AddMonths(-6);

                                 }).ToList();

                // Metro apps are added only when the mixed list exists, which means the Metro
                // lists have been loaded.
                if (MixedInstalledApps != null)
                    unused.AddRange(InstalledMetroApps.Where(a =>
                    {
                        return a.LastUsedTime < DateTime.Now.AddMonths(-6);

                    }).ToList());


                UnusedApps = new ObservableCollection<InstalledAppViewModel>(unused.OrderBy(a => a.Name).ToList());
                Application.Current.Dispatcher.Invoke((Action)delegate
                {
                    UnusedAppsView = new ListCollectionView(UnusedApps);
                });
            });
           
            
        }

        #region Event Handlers
        /// <summary>
        /// Called for every progress report from the uninstaller service. It copies the counts and
        /// app details, picks the wording from whichever operation flag is set, and finds the
        /// matching app view model. It updates the status text for the reported phase. For a
        /// finished app it removes that app from the lists. While cleaning, it adds the reported
        /// leftovers to UninstallLeftovers.
        /// </summary>
        private void UninstallAppsProgressUpdated(object sender, UninstallAppsProgressUpdatedEventArgs e)
        {
            CurrentAppIndex = e.CurrentApp;
            TotalApps = e.TotalApps;
            Status = e.Status;
            AppName = e.App.Name;
            AppVersion = e.App.Version;

            string progressOperation = "";
            string resultOperation = "";
            string resultBoxOperation = "";

            if (UninstallOperation)
            {
                progressOperation = "Uninstalling";
                resultOperation = "Uninstall";
                resultBoxOperation = "Uninstalled";

                ProgressHeader = "Uninstalling completed!";
                ProgressSubHeader = "uninstalling";

            }
            else if (RepairOperation)
            {
                progressOperation = "Repairing";
                resultOperation = "Repair";
                resultBoxOperation = "Repaired";

                ProgressHeader = "Repairing";
                ProgressSubHeader = "repairing";
            }
            else
            {
                progressOperation = "Modifying";
                resultOperation = "Modify";
                resultBoxOperation = "Modified";
                ProgressHeader = "Modifying";
                ProgressSubHeader = "modifying";
            }


            // The lookup runs only when the reported app differs from the current one, and it is
            // skipped for clean-only reports. The mixed list covers both Windows and Metro apps
            // when it was loaded.
            if (CurrentUninstallApp == null || (CurrentUninstallApp != null && !CurrentUninstallApp.Model.Equals(e.App)))
            {
                if (!e.CleanOnly)
                {
                    if (MixedInstalledApps != null)
                    {
                        CurrentUninstallApp = MixedInstalledApps.Where(a => a.Model.Equals(e.App)).FirstOrDefault();
                    }
                    else
                    {
                        CurrentUninstallApp = InstalledApps.Where(a => a.Model.Equals(e.App)).FirstOrDefault();
                    }

                }
            }

            switch (e.Status)
            {
                case UninstallAppStatus.Uninstalling:
                    CurrentUninstallAppStatus = progressOperation;

                    break;

                case UninstallAppStatus.Uninstalled:

                    CurrentUninstallAppStatus = resultBoxOperation + " Successfull";

                    // Removal runs on the UI thread because these collections and views are bound.
                    Application.Current.Dispatcher.Invoke((Action)delegate
                    {
                        if (!e.CleanOnly)
                        {
                            if (CurrentUninstallApp.IsMetroApp)
                            {
                                InstalledMetroApps.Remove(CurrentUninstallApp);
                                MixedInstalledApps.Remove(currentUninstallApp);
                            }
                            else
                            {
                                // The old view is detached before the item is removed, and a new
                                // view is then built over the smaller InstalledApps. The flags
                                // that are still set apply the matching filter to the new view.
                                InstalledAppsView.DetachFromSourceCollection();
                                InstalledApps.Remove(CurrentUninstallApp);

                                if (MixedInstalledApps != null)
                                    MixedInstalledApps.Remove(currentUninstallApp);

                                InstalledAppsView = null;
                                InstalledAppsView = new ListCollectionView(InstalledApps);

                                if (_modifyOperation) ModifyOperation = true;

                                if (_uninstallOperation) UninstallOperation = true;

                                if (_repairOperation) RepairOperation = true;
                            }
                        }
                    });
                    break;

                case UninstallAppStatus.UninstallingFailed:
                    CurrentUninstallAppStatus = resultOperation + " Failed";

                    break;

                case UninstallAppStatus.UninstalledTimeout:
                    CurrentUninstallAppStatus = resultOperation + " Timeout";

                    break;
                // Scan phase. Each reported file fix becomes a FileErrorItem marked ShouldFix.
                // They are added through the dispatcher because UninstallLeftovers is bound. Both
                // Files and FileCount come from nFilesNumber.
                case UninstallAppStatus.Cleaning:
                    ShowCleanItem = false;
                    ShowScanItem = true;

                    CurrentUninstallAppStatus = "Scanning for leftovers";
                    CurrentCleanFile = e.CurrentCleanFile;

                    if (e.FileFixes != null)
                    {
                        Application.Current.Dispatcher.Invoke((Action)delegate
                        {
                            foreach (var fileFix in e.FileFixes)
                            {
                                UninstallLeftovers.Add(new FileErrorItem
                                {
                                    ErrorId = (int)fileFix.ErrorType,
                                    Issue = "Application Files",
                                    FileName = fileFix.FileName,
                                    FolderName = fileFix.FolderName,
                                    Description = fileFix.ErrDescription,
                                    Files = fileFix.nFilesNumber.ToString(),
                                    TotalSize = fileFix.nFileSize,
                                    FileCount = (int)fileFix.nFilesNumber,
                                    IncludeSubFolders = fileFix.IncludeSubFolders,
                                    ShouldFix = true
                                });
                            }
                        });
                    }

                    break;

                // Delete phase: the UI swaps the scan item for the clean item and shows the file
                // currently being cleaned.
                case UninstallAppStatus.CleaningFile:
                    ShowCleanItem = true;
                    ShowScanItem = false;

                    CurrentUninstallAppStatus = "Cleaning leftovers";
                    CurrentCleanFile = e.CurrentCleanFile;

                    break;
            }

            // Result rows are matched by app name, so when two rows share a name only the first is
            // updated. Cleaning and CleaningFile statuses are not copied, so a row keeps its
            // operation result while leftovers are processed.
            var result = UninstalledApps.Where(a => a.Name == AppName).FirstOrDefault();

            if (result != null && e.Status != UninstallAppStatus.Cleaning && e.Status != UninstallAppStatus.CleaningFile)
            {
                result.Status = e.Status;
            }
        }
        #endregion
    }
}
