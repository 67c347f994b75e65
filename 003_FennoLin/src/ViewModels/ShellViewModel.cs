/*
 * The hub of the main window. It holds the classic engine view models, the tab flags the classic
 * code flips (the new UI's controller follows them), the window's title, front and register states,
 * and it receives the requests a second start sends over the local pipe: bring the window forward,
 * open a screen or tab, scan, shred a file, uninstall a program, show a service. Screen and tool
 * requests go out through the static ScreenRequested and ToolRequested events. The start parameters
 * become the engines' flags, and the first start's own request opens what a hand-over opens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Input;
using FennoLin.Interfaces.ViewModels;
using FennoLin.Models;
using FennoLin.Utils;
using Prism.Commands;
using Prism.Mvvm;
using Services;
using Services.Definitions;
using Services.Interfaces;
using Services.IPC;

namespace FennoLin.ViewModels
{
    public partial class ShellViewModel : BindableBase, IShellViewModel, IDisposable
    {
        /// <summary>A screen key for the new UI; null or empty means "come to the front" (home unless a task runs).</summary>
        public static event Action<string> ScreenRequested;

        /// <summary>
        /// (kind, path): "shred" with a file, "uninstall" with a program's file, "scanfolder" with a
        /// folder, "scan" with "silent" for a background run (else null).
        /// </summary>
        public static event Action<string, string> ToolRequested;

        private readonly ILog _logger;
        private readonly SynchronizationContext _ui = SynchronizationContext.Current;
        private IcpServerService _ipcServer;

        private bool _isRegisterButtonVisible = true;
        private readonly Dictionary<string, bool> _tabs = new Dictionary<string, bool>();
        private bool _windowActivated;
        private bool _isActivated;
        private string _title = Constants.FennoLinAppName;
        private AppLocations _currentScreenKey = AppLocations.HOME;

        public ShellViewModel(IScanRepairViewModel scanRepairVM, ISettingsViewModel settingsVM,
            IRegisterViewModel registerVM, IStartupOptimizerViewModel startupOptimizerVM, ILog logger,
            AppStartupParams startupParams)
        {
            ScanRepairVM = scanRepairVM;
            SettingsVM = settingsVM;
            RegisterVM = registerVM;
            StartupOptimizerVM = startupOptimizerVM;
            _logger = logger;

            _logger?.Info("[ShellViewModel.constructor] DraleRel Version " + Constants.AppVersion);
            _logger?.Info("[ShellViewModel.constructor] Platform: " + Environment.OSVersion.VersionString + " " + (Environment.Is64BitOperatingSystem ? 64 : 32) + "bit");
            try
            {
                var identity = WindowsIdentity.GetCurrent();
                _logger?.Info("[ShellViewModel.constructor] PC Name: " + Environment.MachineName);
                _logger?.Info("[ShellViewModel.constructor] Windows User: " + identity.Name);
                bool admin = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                _logger?.Info("[ShellViewModel.constructor] Admin privileges: " + (admin ? "YES" : "NO"));
            }
            catch (Exception e)
            {
                _logger?.Error("[ShellViewModel.constructor] Init Exception", e);
            }

            UpdateTabClick = new DelegateCommand(() =>
            {
                IsUpdateTabSelected = true;
                if (SettingsVM != null) SettingsVM.UpdateSelected = true;
            });

            // The bootstrapper registers the parameters App.OnStartup parsed into App.APP_PARAMS.
            ApplyStartParams(startupParams);
        }

        public IScanRepairViewModel ScanRepairVM { get; }
        public ISettingsViewModel SettingsVM { get; }
        public IRegisterViewModel RegisterVM { get; }
        public IStartupOptimizerViewModel StartupOptimizerVM { get; }

        public ICommand UpdateTabClick { get; }

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        /// <summary>True for a licensed copy; the new UI reads its Pro state here.</summary>
        public bool IsActivated
        {
            get { return _isActivated; }
            set { SetProperty(ref _isActivated, value); }
        }

        public bool IsRegisterButtonVisible
        {
            get { return _isRegisterButtonVisible; }
            set { SetProperty(ref _isRegisterButtonVisible, value); }
        }

        /// <summary>Set to true to bring the window to the front; the window puts it back to false.</summary>
        public bool WindowActivated
        {
            get { return _windowActivated; }
            set { SetProperty(ref _windowActivated, value); }
        }

        /// <summary>The place the window shows; the new UI skips late updates of a place the user has left.</summary>
        public AppLocations CurrentScreenKey
        {
            get { return _currentScreenKey; }
            set { SetProperty(ref _currentScreenKey, value); }
        }

        public bool IsHomeTabSelected
        {
            get { return Tab(nameof(IsHomeTabSelected)); }
            set { SetTab(nameof(IsHomeTabSelected), value, AppLocations.HOME); }
        }

        public bool IsScanTabSelected
        {
            get { return Tab(nameof(IsScanTabSelected)); }
            set { SetTab(nameof(IsScanTabSelected), value, AppLocations.SCAN); }
        }

        public bool IsSettingsTabSelected
        {
            get { return Tab(nameof(IsSettingsTabSelected)); }
            set { SetTab(nameof(IsSettingsTabSelected), value, AppLocations.OPTIONS); }
        }

        public bool IsUpdateTabSelected
        {
            get { return Tab(nameof(IsUpdateTabSelected)); }
            set { SetTab(nameof(IsUpdateTabSelected), value, AppLocations.OPTIONS); }
        }

        public bool IsTuneupTabSelected
        {
            get { return Tab(nameof(IsTuneupTabSelected)); }
            set { SetTab(nameof(IsTuneupTabSelected), value, AppLocations.TOOLS); }
        }

        public bool IsToolsTabSelected
        {
            get { return Tab(nameof(IsToolsTabSelected)); }
            set { SetTab(nameof(IsToolsTabSelected), value, AppLocations.SECURE); }
        }

        public bool IsOptimizerTabSelected
        {
            get { return Tab(nameof(IsOptimizerTabSelected)); }
            set { SetTab(nameof(IsOptimizerTabSelected), value, AppLocations.OPTIMIZE); }
        }

        private bool Tab(string name)
        {
            bool value;
            return _tabs.TryGetValue(name, out value) && value;
        }

        /// <summary>
        /// A tab turning true clears the others and always raises its change, so asking again for
        /// the tab already shown opens it again.
        /// </summary>
        private void SetTab(string name, bool value, AppLocations location)
        {
            if (value)
            {
                foreach (var other in _tabs.Keys.Where(k => k != name && _tabs[k]).ToList())
                {
                    _tabs[other] = false;
                    RaisePropertyChanged(other);
                }
                CurrentScreenKey = location;
                _tabs[name] = true;
                RaisePropertyChanged(name);
                return;
            }
            if (!Tab(name)) return;
            _tabs[name] = false;
            RaisePropertyChanged(name);
        }

        /// <summary>
        /// A start with /startscan scans and cleans on its own unless --scanonly (with --popup it came
        /// from a popup), --shredfile and the uninstall file came from Explorer, --showservices opens
        /// the optimizer on the services list.
        /// </summary>
        private void ApplyStartParams(AppStartupParams param)
        {
            if (param == null) return;
            if (ScanRepairVM != null)
            {
                ScanRepairVM.IsAutoScan = param.IsStartScan && !param.ScanOnly;
                ScanRepairVM.IsAutoScanPopup = param.IsStartScan && !string.IsNullOrEmpty(param.SourcePopup);
            }
            if (param.ShowServices) ShowServices(param.ServiceName);
        }

        /// <summary>
        /// The first start's own request, once the window and the new UI are up: the switches open
        /// what they open when a later start hands them over (in HandleICP's order), without
        /// bringing the window forward; a /startscan scan starts through whenAllowed (the bootstrapper
        /// passes BackgroundScanMode.StartWhenAllowed) and stays out of sight in a background run.
        /// </summary>
        public void OpenStartRequest(AppStartupParams param, Action<Action> whenAllowed)
        {
            if (param == null) return;
            if (param.IsStartScan)
                whenAllowed(() => ToolRequested?.Invoke("scan", BackgroundScanMode.IsActive ? "silent" : null));
            else if (param.IsTuneup) IsTuneupTabSelected = true;
            else if (!string.IsNullOrEmpty(param.FileToShred)) ToolRequested?.Invoke("shred", param.FileToShred);
            else if (!string.IsNullOrEmpty(param.SpywareFolder)) ScanFolder(param.SpywareFolder);
            else if (param.IsShred) ScreenRequested?.Invoke("driveshredder");
            if (param.ShowServices) IsOptimizerTabSelected = true;
        }

        /// <summary>The engine's spyware scan takes this folder alone; the new UI starts it.</summary>
        private void ScanFolder(string folder)
        {
            if (ScanRepairVM != null)
            {
                ScanRepairVM.SpywareScanFolder = folder;
                ScanRepairVM.IsContextMenuSpywareScan = true;
            }
            ToolRequested?.Invoke("scanfolder", folder);
        }

        /// <summary>The optimizer opens on its services list at the named service, sent Base64-encoded by the updater.</summary>
        private void ShowServices(string encodedName)
        {
            if (StartupOptimizerVM == null) return;
            StartupOptimizerVM.IsServicesPopup = true;
            StartupOptimizerVM.SelectedServiceName = DecodeServiceName(encodedName);
        }

        /// <summary>The UTF-8 name inside the updater's Base64, or null when there is none.</summary>
        private static string DecodeServiceName(string encoded)
        {
            if (string.IsNullOrEmpty(encoded)) return null;
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(encoded)); }
            catch (FormatException) { return null; }
        }

        /// <summary>Called once the window is up; a later start's requests arrive from then on.</summary>
        public void StartIpcServer()
        {
            if (_ipcServer != null) return;
            _ipcServer = new IcpServerService(OnIpcMessage);
            _ipcServer.Start();
        }

        /// <summary>
        /// Handles one request of a second start (on the pipe's thread; the window follows on its
        /// own thread). The window always comes forward; an uninstall path and a service name
        /// travel with any message.
        /// </summary>
        internal bool OnIpcMessage(IpcMessageData data)
        {
            if (data == null) return false;
            _logger?.Info("[ShellViewModel] IPC request " + data.IpcMessage);
            OnUi(() =>
            {
                WindowActivated = true;
                switch (data.IpcMessage)
                {
                    case IpcMessage.ShowMainWindow:
                        ScreenRequested?.Invoke(null);
                        break;
                    case IpcMessage.ShowScreen:
                        ScreenRequested?.Invoke(data.Screen);
                        break;
                    case IpcMessage.ScanOptionClicked:
                        if (ScanRepairVM != null) ScanRepairVM.IsAutoScanPopup = !string.IsNullOrEmpty(data.SourcePopup);
                        ToolRequested?.Invoke("scan", null);
                        break;
                    case IpcMessage.TuneUpStartup:
                        IsTuneupTabSelected = true;
                        break;
                    case IpcMessage.ShredFile:
                        ToolRequested?.Invoke("shred", data.FileToShred);
                        break;
                    case IpcMessage.ScanFolder:
                        ScanFolder(data.SpywareFolder);
                        break;
                    case IpcMessage.ShredderClicked:
                        ScreenRequested?.Invoke("driveshredder");
                        break;
                }
                if (!string.IsNullOrEmpty(data.UninstallPath))
                    ToolRequested?.Invoke("uninstall", data.UninstallPath);
                if (!string.IsNullOrEmpty(data.ServiceName))
                {
                    ShowServices(data.ServiceName);
                    IsOptimizerTabSelected = true;
                }
            });
            return true;
        }

        /// <summary>The browser the scan waited for has closed: bindings of the scan results read them again.</summary>
        public void OnScanErrorsUpdated()
        {
            OnUi(() => RaisePropertyChanged(nameof(ScanRepairVM)));
        }

        /// <summary>Runs on the thread that built the shell (the window's), or inline when there is none.</summary>
        private void OnUi(Action action)
        {
            if (_ui == null || SynchronizationContext.Current == _ui) action();
            else _ui.Post(_ => action(), null);
        }

        public void Dispose()
        {
            _ipcServer?.Dispose();
            _ipcServer = null;
        }
    }
}
