/* The main program's start below the window: its command line, the shell's IPC requests and its container. */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using CommandLine;
using FennoLin;
using FennoLin.Interfaces;
using FennoLin.Interfaces.ViewModels;
using FennoLin.Models;
using FennoLin.ViewModels;
using Services;
using Services.Interfaces;
using Services.Interfaces.Uninstaller;
using Services.IPC;
using Services.Reporsitories.Interfaces;
using Services.Utils;
using Services.Models;
using FennoLin.Utils;
using Xunit;

namespace DraleRel.Tests
{
    public class StartupParamsTests
    {
        // As App.ParsStartupParams does it: Parser.Default fills the object, the result is ignored.
        internal static AppStartupParams Parse(params string[] args)
        {
            var p = new AppStartupParams();
            Parser.Default.ParseArguments(args, p);
            return p;
        }

        [Fact]
        public void UpdaterScanStartFillsScanAndPopup()
        {
            var p = Parse("/startscan", "--popup", "smart-scan", "--scannotificationcount", "3", "--scan-all", "--idle");
            Assert.True(p.IsStartScan);
            Assert.Equal("smart-scan", p.SourcePopup);
            Assert.Equal(3, p.ScanNotificationCount);
            Assert.True(p.ScanAll);
            Assert.True(p.IdleMode);
            Assert.False(p.IsTuneup);
        }

        [Fact]
        public void ExplorerShredAndScreenStarts()
        {
            Assert.Equal("/tmp/a b.txt", Parse("--shredfile", "/tmp/a b.txt").FileToShred);
            Assert.Equal("/tmp/x", Parse("--spywarefolder", "/tmp/x").SpywareFolder);
            Assert.Equal("ransomware", Parse("--screen", "ransomware").Screen);
            var services = Parse("--showservices", "--servicename", "Spooler");
            Assert.True(services.ShowServices);
            Assert.Equal("Spooler", services.ServiceName);
        }

        [Fact]
        public void UnknownSwitchLeavesTheKnownOnes()
        {
            var p = Parse("--nosuchswitch", "--shredfile", "/tmp/f.txt", "/tuneup");
            Assert.Equal("/tmp/f.txt", p.FileToShred);
            Assert.True(p.IsTuneup);
        }
    }

    public class ShellIpcTests
    {
        [Fact]
        public void IpcRequestsRaiseScreenAndToolRequests()
        {
            var shell = new ShellViewModel(null, null, null, null, null, new AppStartupParams());
            var screens = new List<string>();
            var tools = new List<string>();
            Action<string> onScreen = k => screens.Add(k ?? "<front>");
            Action<string, string> onTool = (k, v) => tools.Add(k + "=" + v);
            ShellViewModel.ScreenRequested += onScreen;
            ShellViewModel.ToolRequested += onTool;
            try
            {
                Assert.True(shell.OnIpcMessage(new IpcMessageData { IpcMessage = IpcMessage.ShowScreen, Screen = "ransomware" }));
                shell.OnIpcMessage(new IpcMessageData { IpcMessage = IpcMessage.ShredFile, FileToShred = "/tmp/a.txt" });
                shell.OnIpcMessage(new IpcMessageData { IpcMessage = IpcMessage.ShowMainWindow, UninstallPath = "/opt/app/app.exe" });
                shell.OnIpcMessage(new IpcMessageData { IpcMessage = IpcMessage.ShredderClicked });
            }
            finally
            {
                ShellViewModel.ScreenRequested -= onScreen;
                ShellViewModel.ToolRequested -= onTool;
            }
            Assert.Equal(new[] { "ransomware", "<front>", "driveshredder" }, screens);
            Assert.Equal(new[] { "shred=/tmp/a.txt", "uninstall=/opt/app/app.exe" }, tools);
            Assert.True(shell.WindowActivated);
        }

        // The engines the shell sets flags on, as plain values.
        class FakeScanEngine : IScanRepairViewModel
        {
            public bool IsActivated { get; set; }
            public bool IsAutoScan { get; set; }
            public bool IsAutoClean { get; set; }
            public bool IsAutoScanPopup { get; set; }
            public bool ShowNewVersionPopupAfterScan { get; set; }
            public bool IsScanningCompleted { get; set; }
            public string SpywareScanFolder { get; set; }
            public bool IsContextMenuSpywareScan { get; set; }
            public void SetScanResults(List<FileErrorItem> fileFixes, bool moveToBin, ShredType shredType, bool isUninstaller) { }
        }

        class FakeOptimizer : IStartupOptimizerViewModel
        {
            public bool IsServicesPopup { get; set; }
            public string SelectedServiceName { get; set; }
        }

        [Fact]
        public void StartRequestsReachScanToolsAndServices()
        {
            var requests = new List<string>();
            Action<string> onScreen = k => requests.Add("screen " + k);
            Action<string, string> onTool = (k, v) => requests.Add(k + "=" + v);
            ShellViewModel.ScreenRequested += onScreen;
            ShellViewModel.ToolRequested += onTool;
            var engine = new FakeScanEngine();
            var optimizer = new FakeOptimizer();
            var spooler = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("Print Spooler"));
            // The first start, as the bootstrapper opens it once the window is up.
            Func<string[], ShellViewModel> start = args =>
            {
                var p = StartupParamsTests.Parse(args);
                var s = new ShellViewModel(engine, null, null, optimizer, null, p);
                s.OpenStartRequest(p, scan => scan());
                return s;
            };
            try
            {
                start(new[] { "/startscan", "--scanonly", "--popup", "smart-scan" });
                Assert.False(engine.IsAutoScan);
                start(new[] { "/startscan" });
                Assert.True(engine.IsAutoScan);
                Assert.True(start(new[] { "/tuneup", "--tuneupresult" }).IsTuneupTabSelected);
                start(new[] { "--shredfile", "/tmp/a.txt" });
                start(new[] { "--spywarefolder", "/tmp/x" });
                Assert.Equal("/tmp/x", engine.SpywareScanFolder);
                Assert.True(engine.IsContextMenuSpywareScan);
                start(new[] { "/shred" });
                Assert.True(start(new[] { "--showservices", "--servicename", spooler }).IsOptimizerTabSelected);
                Assert.Equal(("Print Spooler", true), (optimizer.SelectedServiceName, optimizer.IsServicesPopup));
                Assert.Equal(new[] { "scan=", "scan=", "shred=/tmp/a.txt", "scanfolder=/tmp/x", "screen driveshredder" }, requests);

                // The same requests handed to a running copy.
                requests.Clear();
                optimizer.SelectedServiceName = null;
                var shell = new ShellViewModel(engine, null, null, optimizer, null, new AppStartupParams());
                shell.OnIpcMessage(new IpcMessageData { IpcMessage = IpcMessage.ScanOptionClicked, SourcePopup = "smart-scan" });
                Assert.True(engine.IsAutoScanPopup);
                shell.OnIpcMessage(new IpcMessageData { IpcMessage = IpcMessage.ShowMainWindow, ServiceName = spooler });
                Assert.Equal("Print Spooler", optimizer.SelectedServiceName);
                Assert.True(shell.IsOptimizerTabSelected);
                Assert.Equal(new[] { "scan=", "screen " }, requests);
            }
            finally
            {
                ShellViewModel.ScreenRequested -= onScreen;
                ShellViewModel.ToolRequested -= onTool;
            }
        }

        [Fact]
        public void TabRequestsMoveTheShellAndRepeat()
        {
            var shell = new ShellViewModel(null, null, null, null, null, new AppStartupParams());
            var changed = new List<string>();
            shell.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            shell.OnIpcMessage(new IpcMessageData { IpcMessage = IpcMessage.TuneUpStartup });
            Assert.True(shell.IsTuneupTabSelected);
            shell.IsScanTabSelected = true;
            Assert.True(shell.IsScanTabSelected);
            Assert.False(shell.IsTuneupTabSelected);
            Assert.Equal(AppLocations.SCAN, shell.CurrentScreenKey);
            // Asking again for the tab already shown raises its change again.
            changed.Clear();
            shell.IsScanTabSelected = true;
            Assert.Contains("IsScanTabSelected", changed);
        }
    }

    public class BootstrapperTests
    {
        [Fact]
        public void ContainerResolvesWhatTheShellAndEnginesAsk()
        {
            TestData.Isolate();
            var param = new AppStartupParams { SourcePopup = "smart-scan", IsLorvoDor = true };
            using (var container = new AppBootstrapper(param).BuildContainer())
            {
                var popup = container.Resolve<IPopupSourceService>();
                Assert.Equal("smart-scan", popup.SourcePopup);
                Assert.True(popup.IsIronSource);
                Assert.Same(popup, container.Resolve<IPopupSourceService>());
                Assert.Same(param, container.Resolve<AppStartupParams>());
                Assert.NotNull(container.Resolve<ILog>());
                Assert.NotNull(container.Resolve<IInteractionService>());
                foreach (var service in new[] { typeof(IScanningService), typeof(IRulesEngine), typeof(IReminderService),
                    typeof(IApplicationSettings), typeof(IStatisticsEngine), typeof(IScanHistoryRepository),
                    typeof(ICleanHistroyRepository), typeof(IAppUpdateEngine),
                    typeof(IDatabaseUpdateService) })
                    Assert.NotNull(container.Resolve(service));
                // The desktop program's uninstaller and the engine view models hold WPF types, which Mono lacks.
                Assert.True(container.IsRegistered<IUninstallerService>());
                foreach (var vm in new[] { typeof(IShellViewModel), typeof(IScanRepairViewModel), typeof(ISettingsViewModel),
                    typeof(IRegisterViewModel), typeof(IStartupOptimizerViewModel) })
                    Assert.True(container.IsRegistered(vm));
                // Each type the container builds by reflection has a constructor it can fill.
                Assert.Empty(container.ComponentRegistry.Registrations.Select(r => r.Activator)
                    .OfType<Autofac.Core.Activators.Reflection.ReflectionActivator>()
                    .Where(a => !a.LimitType.GetConstructors().Any(c => c.GetParameters().All(p => p.IsOptional || container.IsRegistered(p.ParameterType))))
                    .Select(a => a.LimitType.Name));
            }
        }
    }

    public class IgnoreActionsTests
    {
        [Fact]
        public void FindingsMapToTheIgnoreListTypeAndValue()
        {
            string type, path;
            Assert.True(IgnoreActions.Describe(new RegistryErrorItem { Key = @"HKCU\Software\Old" }, out type, out path));
            Assert.Equal(("Registry Key", @"HKCU\Software\Old"), (type, path));
            Assert.True(IgnoreActions.Describe(new FileErrorItem { Category = "Tracking Cookies", FileName = "Cookies", FolderName = "ads.example.com" }, out type, out path));
            Assert.Equal(("Cookie", "ads.example.com"), (type, path));
            Assert.True(IgnoreActions.Describe(new FileErrorItem { Category = "Temp", FileName = "a.tmp", FolderName = "/tmp/x" }, out type, out path));
            Assert.Equal(("File", System.IO.Path.Combine("/tmp/x", "a.tmp")), (type, path));
            Assert.True(IgnoreActions.Describe(new FileErrorItem { Category = "Temp", FileName = "*.log", FolderName = "/tmp/x" }, out type, out path));
            Assert.Equal(("Folder", "/tmp/x"), (type, path));
            // A cookie row with no host-like name has nothing to file.
            Assert.False(IgnoreActions.Describe(new FileErrorItem { Category = "Cookies", FileName = "a b", FolderName = @"C:\x" }, out type, out path));
        }

        [Fact]
        public void UpdateCardIssueGivesNameAndAvailableVersion()
        {
            string name, version;
            IgnoreActions.ParseUpdateIssue("Foo Player - Installed version:1.0 Available version:2.5", out name, out version);
            Assert.Equal(("Foo Player", "2.5"), (name, version));
            IgnoreActions.ParseUpdateIssue("Just a name", out name, out version);
            Assert.Equal(("Just a name", (string)null), (name, version));
        }
    }

    public class ServiceRepairTests
    {
        // The service control calls the repair makes, recorded instead of made.
        class FakeControl : Services.Admin.ServiceControl
        {
            public bool Installed, Disabled;
            public string Program;
            public System.ServiceProcess.ServiceControllerStatus State = System.ServiceProcess.ServiceControllerStatus.Stopped;
            public List<string> Calls = new List<string>();
            public override bool Exists(string name) => Installed;
            public override System.ServiceProcess.ServiceControllerStatus Status(string name) => State;
            public override string ProgramPath(string name) => Program;
            public override bool IsDisabled(string name) => Disabled;
            public override bool Create(string name, string programPath) { Calls.Add("create " + System.IO.Path.GetFileName(programPath)); Installed = true; Program = programPath; return true; }
            public override bool Configure(string name, string programPath) { Calls.Add("config " + System.IO.Path.GetFileName(programPath)); Program = programPath; Disabled = false; return true; }
            public override bool Stop(string name, TimeSpan wait) { Calls.Add("stop"); State = System.ServiceProcess.ServiceControllerStatus.Stopped; return true; }
            public override bool Start(string name, TimeSpan wait) { Calls.Add("start"); State = System.ServiceProcess.ServiceControllerStatus.Running; return true; }
        }

        [Fact]
        public void MissingServiceIsInstalledAndStarted()
        {
            var dir = TestData.NewFolder();
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "SydeFen.exe"), "");
            var control = new FakeControl();
            Assert.Equal(Services.Admin.ServiceRepairer.Result.Running, new Services.Admin.ServiceRepairer(control, dir, () => true).Repair());
            Assert.Equal(new[] { "create SydeFen.exe", "start" }, control.Calls);
        }

        [Fact]
        public void ServiceOfAnotherProgramIsRepointedAndRestarted()
        {
            var dir = TestData.NewFolder();
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "SydeFen.exe"), "");
            var control = new FakeControl { Installed = true, Program = "/old/SydeFen.exe", State = System.ServiceProcess.ServiceControllerStatus.Running };
            Assert.Equal(Services.Admin.ServiceRepairer.Result.Running, new Services.Admin.ServiceRepairer(control, dir, () => true).Repair());
            Assert.Equal(new[] { "config SydeFen.exe", "stop", "start" }, control.Calls);
        }

        [Fact]
        public void ChangesNeedAdminAndTheProgram()
        {
            var dir = TestData.NewFolder();
            var control = new FakeControl { Installed = true, Disabled = true };
            Assert.Equal(Services.Admin.ServiceRepairer.Result.NeedsAdmin, new Services.Admin.ServiceRepairer(control, dir, () => false).Repair());
            Assert.Equal(Services.Admin.ServiceRepairer.Result.ProgramMissing, new Services.Admin.ServiceRepairer(control, dir, () => true).Repair());
            Assert.Empty(control.Calls);
            // A running service of the right program needs nothing, elevated or not.
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "SydeFen.exe"), "");
            var fine = new FakeControl { Installed = true, Program = System.IO.Path.Combine(dir, "SydeFen.exe"), State = System.ServiceProcess.ServiceControllerStatus.Running };
            Assert.Equal(Services.Admin.ServiceRepairer.Result.Running, new Services.Admin.ServiceRepairer(fine, dir, () => false).Repair());
            Assert.Empty(fine.Calls);
        }
    }

    public class SecretTargetsTests
    {
        [Fact]
        public void ReadSecretsAreNamedOnceAndCounted()
        {
            var read = new List<Services.SecretsGuard.SecretsAlert.SecretRead>
            {
                new Services.SecretsGuard.SecretsAlert.SecretRead { Kind = "passwords", Path = @"C:\Users\a\AppData\Local\Google\Chrome\User Data\Default\Login Data" },
                new Services.SecretsGuard.SecretsAlert.SecretRead { Kind = "passwords", Path = @"C:\Users\b\AppData\Local\Google\Chrome\User Data\Default\Login Data" },
                new Services.SecretsGuard.SecretsAlert.SecretRead { Kind = "cookies", Path = @"C:\Users\a\AppData\Local\Microsoft\Edge\User Data\Default\Network\Cookies" },
                new Services.SecretsGuard.SecretsAlert.SecretRead { Kind = "keys", Path = "/home/a/.ssh/id_rsa" },
                new Services.SecretsGuard.SecretsAlert.SecretRead { Kind = "keys", Path = "/home/a/.ssh/id_ed25519" },
            };
            Assert.Equal("Chrome passwords, Edge cookies, id_rsa, id_ed25519", Services.SecretsGuard.SecretTargets.ReadList(read, null, 6));
            Assert.Equal("Chrome passwords, Edge cookies +2", Services.SecretsGuard.SecretTargets.ReadList(read, null, 2));
            // A placed decoy is named by its file, whatever its kind.
            var decoys = new[] { new Services.SecretsGuard.SecretDecoys.Decoy { Kind = "passwords", Path = read[2].Path } };
            Assert.Equal("Chrome passwords, Cookies", Services.SecretsGuard.SecretTargets.ReadList(read.Take(3).ToList(), decoys, 6));
        }
    }
}
