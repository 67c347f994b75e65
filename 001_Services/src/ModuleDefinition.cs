/* Registers the Services library's own services in a program's Autofac container. Each program
   calls this after its own registrations. */
using Autofac;
using Services.Interfaces;
using Services.Settings;

namespace Services
{
    public static class ModuleDefinition
    {
        public static void ConfigureContainerBuilder(ContainerBuilder builder)
        {
            // Core
            builder.RegisterType<ApplicationSettings>().As<IApplicationSettings>().SingleInstance();
            builder.Register(c => new Reporsitories.ScanHistoryRepository(c.Resolve<ILog>())).As<Reporsitories.Interfaces.IScanHistoryRepository>().SingleInstance();
            builder.Register(c => new Reporsitories.CleanHistroyRepository(c.Resolve<ILog>())).As<Reporsitories.Interfaces.ICleanHistroyRepository>().SingleInstance();

            // Scan and clean engine
            builder.Register(c => Scanning.ScanExclusions.FromSettings(c.Resolve<Interfaces.IApplicationSettings>()));
            builder.Register(c => new Scanning.ScanningService(c.Resolve<Interfaces.ILog>())).As<Interfaces.IScanningService>().SingleInstance();
            builder.Register(c => new Scanning.RulesEngine(c.Resolve<Interfaces.ILog>())).As<Interfaces.IRulesEngine>().SingleInstance();
            builder.Register(c => new Scanning.RegistryScanner(c.Resolve<Interfaces.ILog>(), c.Resolve<Scanning.ScanExclusions>())).As<Interfaces.IRegistryScanner>();
            builder.Register(c => new Scanning.FileScanner(c.Resolve<Interfaces.ILog>(), c.Resolve<Scanning.ScanExclusions>())).As<Interfaces.IFileScanner>();
            builder.Register(c => new Scanning.ErrorFixer(c.Resolve<Interfaces.ILog>(), c.Resolve<Interfaces.IApplicationSettings>())).As<Interfaces.IErrorFixer>();
            builder.Register(c => new SimpleFileScanner.SimpleFileScannerService(c.Resolve<Interfaces.ILog>(), c.Resolve<Scanning.ScanExclusions>())).As<SimpleFileScanner.ISimpleFileScannerService>().SingleInstance();
            builder.Register(c => new AppScanner.AppScannerService(c.Resolve<Interfaces.ILog>(), c.Resolve<Scanning.ScanExclusions>())).As<Interfaces.IAppScannerService>().SingleInstance();
            builder.Register(c => new Scanning.StatisticsEngine(c.Resolve<Interfaces.ILog>())).As<Interfaces.IStatisticsEngine>().SingleInstance();
            builder.Register(c => new Antispyware.FileSpywareScannerFactory(c.Resolve<Interfaces.ILog>())).As<Interfaces.Antispyware.IFileSpywareScannerFactory>().SingleInstance();
            builder.Register(c => new Antispyware.FileSpywareFixer(c.Resolve<Interfaces.ILog>(), Antispyware.QuarantineService.Default)).As<Interfaces.Antispyware.IFileSpywareFixer>();

            // Uninstaller, shredders
            builder.Register(c => new Uninstaller.AppUninstallerService(c.ResolveOptional<Reporsitories.Interfaces.ICleanHistroyRepository>())).As<Interfaces.Uninstaller.IUninstallerService>().SingleInstance();
            builder.Register(c => new Uninstaller.UninstallerReportService(c.Resolve<Interfaces.Uninstaller.IUninstallerService>(), c.Resolve<Interfaces.ILog>())).As<Interfaces.Uninstaller.IUninstallerReportService>().SingleInstance();
            builder.RegisterType<FileShred.FileShredService>().As<Interfaces.IFileShredService>();
            builder.RegisterType<DriveShredder.DriveShredderService>().As<Interfaces.DriveShredder.IDriveShredderService>().SingleInstance();

            // System tools
            builder.Register(c => new Reporsitories.StartupOptimizerFilesRepository()).As<Interfaces.IStartupOptimizerFilesRepository>().SingleInstance();
            builder.Register(c => new StartupOptimizer.StartupOptimizerWindowsService(c.Resolve<Interfaces.ILog>(), c.Resolve<Interfaces.IStartupOptimizerFilesRepository>())).As<Interfaces.IStartupOptimizerWindowsService>().SingleInstance();
            builder.Register(c => new StartupOptimizer.StartupOptimizerChromeService(c.Resolve<Interfaces.ILog>())).As<Interfaces.StartupOptimizer.IStartupOptimizerChromeService>().SingleInstance();
            builder.Register(c => new StartupOptimizer.StartupOptimizerFirefoxService(c.Resolve<Interfaces.ILog>())).As<Interfaces.StartupOptimizer.IStartupOptimizerFirefoxService>().SingleInstance();
            builder.Register(c => new StartupOptimizer.StartupOptimizerIEService(c.Resolve<Interfaces.ILog>())).As<Interfaces.StartupOptimizer.IStartupOptimizerIEService>().SingleInstance();
            builder.Register(c => new StartupOptimizer.StartupOptimizerOperaService(c.Resolve<Interfaces.ILog>())).As<Interfaces.StartupOptimizer.IStartupOptimizerOperaService>().SingleInstance();
            builder.Register(c => new StartupOptimizer.StartupOptimizerEdgeService(c.Resolve<Interfaces.ILog>())).As<Interfaces.StartupOptimizer.IStartupOptimizerEdgeService>().SingleInstance();
            builder.Register(c => new StartupOptimizer.StartupOptimizerBraveService(c.Resolve<Interfaces.ILog>())).As<Interfaces.StartupOptimizer.IStartupOptimizerBraveService>().SingleInstance();
            builder.Register(c => new StartupOptimizer.StartupOptimizerReportService(c.Resolve<Interfaces.ILog>())).As<Interfaces.StartupOptimizer.IStartupOptimizerReportService>();
            builder.Register(c => new AdvancedTools.HostsFileToolsService(c.Resolve<Interfaces.ILog>())).As<Interfaces.AdvancedTools.IHostsFileToolsService>();
            builder.Register(c => new AdvancedTools.WindowsServicesToolsService(c.Resolve<Interfaces.ILog>())).As<Interfaces.AdvancedTools.IWindowsServicesToolsService>();
            builder.Register(c => new RegistryBackup.RegistryBackupService(c.Resolve<Interfaces.ILog>())).As<Interfaces.IRegistryBackupService>();
            builder.Register(c => new Tuneup.RegistryDefragmenter(c.Resolve<Interfaces.ILog>())).As<Interfaces.Tuneup.IRegistryDefragmenter>().SingleInstance();
            builder.Register(c => new HardwareMonitor.HardwareMonitorService(c.Resolve<Interfaces.ILog>())).As<Interfaces.HardwareMonitor.IHardwareMonitorService>().SingleInstance();
            builder.Register(c => new DriversUpdater.DriversUpdaterService(c.Resolve<Interfaces.ILog>())).As<Interfaces.DriversUpdater.IDriversUpdaterService>().SingleInstance();
            builder.Register(c => new DriversUpdater.DriversReportService(c.Resolve<Interfaces.DriversUpdater.IDriversUpdaterService>(), c.Resolve<Interfaces.ILog>())).As<Interfaces.DriversUpdater.IDriversReportService>();
            builder.Register(c => new SoftwareUpdater.SoftwareUpdaterService(c.Resolve<Interfaces.ILog>())).As<Interfaces.SoftwareUpdater.ISoftwareUpdaterService>().SingleInstance();
            builder.Register(c => new AdvancedTools.AdvancedSystemReportService(c.Resolve<Interfaces.ILog>(), c.Resolve<Interfaces.IStartupOptimizerWindowsService>())).As<Interfaces.IAdvancedSystemReportService>();
            builder.Register(c => new DuplicateFileScan.DuplicateFileScanService(c.Resolve<Interfaces.ILog>())).As<Interfaces.DuplicateFinder.IDuplicateFileScanService>().SingleInstance();

            // Program and definitions updates, reminders
            builder.Register(c => new AppUpdate.AppUpdateEngine(c.Resolve<Interfaces.ILog>())).AsSelf().As<Interfaces.IAppUpdateEngine>().SingleInstance();
            builder.Register(c => new AppUpdate.AppUpdateService(c.Resolve<AppUpdate.AppUpdateEngine>())).As<Interfaces.IAppUpdateService>().SingleInstance();
            builder.Register(c => new AppUpdate.DatabaseUpdateService(c.Resolve<Interfaces.ILog>())).As<Interfaces.IDatabaseUpdateService>().SingleInstance();
            builder.Register(c => new Updater.UpdaterService(c.Resolve<Interfaces.ILog>(), c.Resolve<AppUpdate.AppUpdateEngine>(), c.Resolve<Interfaces.IDatabaseUpdateService>())).As<Interfaces.IUpdaterService>().SingleInstance();
            builder.Register(c => new ReminderService(c.Resolve<Interfaces.ILog>())).As<Interfaces.IReminderService>().SingleInstance();
            builder.Register(c => new CookieExclusionListService(c.Resolve<Interfaces.ILog>())).As<Interfaces.ICookieExclusionListService>().SingleInstance();
        }
    }
}
