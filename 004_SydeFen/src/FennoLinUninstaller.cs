/*
 * Runs as a Windows service that starts the product's in-process protection hosts and admin
 * contract, then polls installed applications on a worker thread every 15 seconds. OnStart repairs
 * the data folders first, builds the uninstaller service and an app baseline, and starts each host
 * in its own try, so one failure leaves the rest running. It also wires the admin callbacks to
 * those hosts. The worker compares each fresh app list with the baseline; a non-blacklisted app
 * that disappeared is scanned for leftover files and registry keys, which are written
 * Base64-encoded to a shared file before the updater popup is started in the user's session.
 * Per-user settings come from HKEY_USERS by matching the console user reported by WMI, and OnStop
 * disposes the hosts before aborting the worker.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Services;
using Services.Definitions;
using Services.Infrastructure;
using Services.Interfaces;
using Services.Ransomware;
using Services.Models;
using Services.Model;
using Services.Model.Uninstaller;
using Services.Models.AdvancedTools.HardwareMonitor;
using Services.Reporsitories;
using Services.Reporsitories.Interfaces;
using Services.Uninstaller;
using Services.Utils;
using Prism.Autofac;
using Prism.Ioc;
using Prism.Modularity;
using Newtonsoft.Json;
namespace SydeFen
{
    class FennoLinUninstaller : ServiceBase
    {
        /// <summary>
        /// The polling loop started at the end of OnStart. It is a foreground thread, so it keeps
        /// running until OnStop aborts it.
        /// </summary>
        private Thread worker = null;

        internal UninstallerService uninstallerService = null;

        /// <summary>
        /// Shared by the uninstaller service and the worker's file repair helper. It stays null if
        /// start-up initialisation throws before it is assigned.
        /// </summary>
        private ICleanHistroyRepository cleanHistroyRepository = null;

        /// <summary>
        /// Baseline of known applications, seeded in OnStart and then changed only by the worker.
        /// New apps are added to it, and an app that was handled is removed from it.
        /// </summary>
        internal List<InstalledAppModel> installedApps = null;



        /// <summary>
        /// Lower-case substrings matched against lower-cased app names. A removed app whose name
        /// contains any of them is ignored, so "Microsoft Edge Update" never triggers a scan.
        /// </summary>
        private List<string> blackListAppNames = new List<string>()
        {
            "chrome","firefox", "opera", "edge", "thunderbird", "security update", "microsoft"
        };



        /// <summary>
        /// Message of the last loop exception that was logged. It is used to suppress repeats of
        /// the same failure every 15 seconds.
        /// </summary>
        private string _monitorError = null;

        /// <summary>
        /// Service baseline for HandleNewServices. It stays null until the first call that sees a
        /// non-empty service list.
        /// </summary>
        private List<WindowsService> installedServices = null;
        private Services.Blocker.BlockerHost blockerHost;
        private Services.Ransomware.RansomwareHost shieldHost;
        private Services.NetworkMonitor.NetMonHost netMonHost;
        private Services.GameReport.GameReportHost gameHost;
        private Services.SecretsGuard.SecretsGuardHost secretsHost;
        private Services.Usage.UsageRecorderHost usageHost;
        private Services.Startup.SafeModeWatch safeModeWatch;
        private Services.Admin.AdminServiceHost adminHost;
        private Services.Utils.CheckoutWatcher checkoutWatcher;
        /// <summary>
        /// Drives checkoutWatcher.Tick every 30 seconds once the admin host has started.
        /// </summary>
        private System.Threading.Timer checkoutTimer;

        private System.ComponentModel.IContainer components = null;

        protected override void OnSessionChange(System.ServiceProcess.SessionChangeDescription changeDescription)
        {
            try
            {
                // Only a logon or an unlock asks the shield for a recheck. Other session events
                // just fall through to the base handler.
                if (changeDescription.Reason == System.ServiceProcess.SessionChangeReason.SessionLogon
                    || changeDescription.Reason == System.ServiceProcess.SessionChangeReason.SessionUnlock)
                {
                    this.shieldHost?.RequestCheck("sign-in", TimeSpan.FromSeconds(30));
                }
            }
            catch (Exception) { }
            // Reached even when the shield call throws, because the catch above swallows
            // everything.
            base.OnSessionChange(changeDescription);
        }

        /// <summary>
        /// Maps each service that vanished from the baseline to the local time it was noticed.
        /// HandleNewServices uses it to tell a quick reinstall apart from a brand-new service.
        /// </summary>
        private Dictionary<Services.Models.AdvancedTools.HardwareMonitor.WindowsService, DateTime> removedService = new Dictionary<WindowsService, DateTime>();

        public FennoLinUninstaller()
        {
            // Sets the ServiceName before the service is registered with the runtime.
            InitializeComponent();
            // Subscribe to console sign-in/sign-out (user switching).
            this.CanHandleSessionChangeEvent = true;
        }

        public void DebugStart()
        {
            // OnStart ignores its arguments, so null is fine when the service is run outside the
            // Service Control Manager.
            OnStart(null);
        }

        public void DebugStop()
        {
            OnStop();
        }

        /// <summary>
        /// Starts at MinValue, so the first loop tick always writes the heartbeat line.
        /// </summary>
        private DateTime _loopLoggedUtc = DateTime.MinValue;    // heartbeat throttle

        protected override void OnStart(string[] args)
        {
            CrashReporter.Init("https://SENTRY_PUBLIC_KEY@sentry.io/SENTRY_PROJECT_ID");
            // The bootstrapper runs before anything else, ahead of any host or repository
            // construction.
            var dBootstrapper = new Bootstrapper();
            dBootstrapper.Run();
            // Only the local machine is trusted from here on: every
            // protection component skips UNC paths and mapped drives after
            // this, so a protected folder left over on a network share can't
            // stall the machine.
            PathProbe.NoNetwork = true;

            // Bring the data folders back and reset their protection BEFORE
            // anything else in the service looks at them. If they are there
            // and intact nothing changes.
            try
            {
                // The log callback has its own try, so a failing logger cannot abort the repair. A
                // failing repair is only logged and the start continues.
                Services.Admin.DataFolderRepair.Run(s => { try { Logger.Info(s); } catch (Exception) { } });
            }
            catch (Exception e)
            {
                try { Logger.Error("[Security] data folder repair failed", e); } catch (Exception) { }
            }


            try
            {
                // Every read of the Logger property builds a new file logger, so this repository
                // and the service below each get their own instance.
                this.cleanHistroyRepository = new CleanHistroyRepository(Logger);

                this.uninstallerService = new UninstallerService(cleanHistroyRepository);

                this.installedApps = this.uninstallerService.GetInstalledApps();

                // Records the executables of every app already installed, so a later removal can
                // be scanned for leftovers.
                this.installedApps.ForEach(a => {
                    this.uninstallerService.SetAppExiles(a);
                });
            }
            catch (Exception e)
            {
                // Tags the exception before it is reported. From here on uninstallerService or
                // installedApps may be null, and the worker loop then fails on every tick.
                e.Data["Initializing Service"] = "";
                try { Logger.Error("[Uninstall Monitor] start failed", e); } catch (Exception) { }
                CrashReporter.ReportIgnoreSettings(e, SharpRaven.Data.ErrorLevel.Warning);
            }

            // Spyware Blocker in-process (was its own service + service account;
            // running it here is what lets it stop the browser processes).
            try
            {
                // The license test and the app path are passed as delegates. They are computed
                // whenever the host invokes them, not once at start.
                blockerHost = new Services.Blocker.BlockerHost(IsLicensed,
                    () => Path.Combine(RegistryUtils.GetFennoLinInstallPath() ?? "", Constants.FennoLinAppFileName),
                    Logger);
                // A failure in this constructor or in Start is only logged. blockerHost may then
                // be null, which is why every later use goes through ?.
                blockerHost.Start();
            }
            catch (Exception e) { Logger.Error("[Spyware Blocker] start failed", e); }

            // Ransomware Shield too, same reason (it stops the process that is
            // writing the folder, not the file that tripped it).
            try
            {
                // licensed + app-installed gate, same as the other protection
                // hosts (mere registry-key presence was satisfied by a stale
                // key with the app uninstalled, so nothing was blocked)
                shieldHost = new Services.Ransomware.RansomwareHost(IsLicensed,
                    () => Path.Combine(RegistryUtils.GetFennoLinInstallPath() ?? "", Constants.FennoLinAppFileName),
                    Logger);
                // If this fails, shieldHost stays null and the session-change, recheck and
                // safe-mode callbacks skip it through ?.
                shieldHost.Start();
            }
            catch (Exception e) { Logger.Error("[Ransomware Shield] start failed", e); }

            // heartbeat: makes it obvious in the log whether a stop+start really recreates
            // the object (a pid change) or a surviving instance still answers
            // (same pid).
            try { Logger.Info("[Service] started (pid " + Process.GetCurrentProcess().Id + ")"); } catch (Exception) { }

            // The later "license only" parties, brought in-process like the
            // two above. Each gates on the license.
            Func<bool> licensed = IsLicensed;
            // The same app-path delegate is shared by the three hosts below.
            Func<string> dralerelExe = () => Path.Combine(RegistryUtils.GetFennoLinInstallPath() ?? "", Constants.FennoLinAppFileName);
            try
            {
                netMonHost = new Services.NetworkMonitor.NetMonHost(licensed, dralerelExe, Logger);
                netMonHost.Start();
                // Registers the host's Handle under the key "netmon". The registration happens
                // only after Start has returned without throwing.
                Services.Admin.ProFeaturesViaService.Register("netmon", netMonHost.Handle);
            }
            catch (Exception e) { Logger.Error("[Network Monitor] start failed", e); }

            try
            {
                gameHost = new Services.GameReport.GameReportHost(licensed, dralerelExe, Logger);
                gameHost.Start();
                // Same pattern as the network monitor, under the key "game".
                Services.Admin.ProFeaturesViaService.Register("game", gameHost.Handle);
            }
            catch (Exception e) { Logger.Error("[Game Report] start failed", e); }

            try
            {
                secretsHost = new Services.SecretsGuard.SecretsGuardHost(licensed, dralerelExe, Logger);
                secretsHost.Start();
                // Same pattern, under the key "secrets".
                Services.Admin.ProFeaturesViaService.Register("secrets", secretsHost.Handle);
            }
            catch (Exception e) { Logger.Error("[Secrets Guard] start failed", e); }

            // ---- Admin contract: the UI's admin actions go through the
            // service so an accountless user can use them. Needs the
            // DraleRel binaries beside this exe.
            try
            {
                // The host is given this executable's own folder as its base directory.
                adminHost = new Services.Admin.AdminServiceHost(AppDomain.CurrentDomain.BaseDirectory,
                    s => Logger.Info(s));
                adminHost.Start();
                // Settings save from the UI -> blocker hot-reloads the matching
                // lists, and protection parties update immediately instead of
                // waiting for their timers.
                adminHost.Handler.RecheckLicense = reason =>
                {
                    try { blockerHost?.RequestCheck(reason); } catch (Exception) { }
                    try { shieldHost?.RequestCheck(reason); } catch (Exception) { }
                    try { netMonHost?.Check(); secretsHost?.RequestCheck(); } catch (Exception) { }
                };
                // Created inside the admin try, so it stays null if the admin host failed to
                // start. The timer callback guards it with ?.
                checkoutWatcher = new Services.Utils.CheckoutWatcher { Log = s => Logger.Info(s) };
                // the checkout-return popup needs the signed-in user's session, so
                // the watcher reopens the app through the service's own launcher
                checkoutWatcher.WakeApp = () =>
                {
                    // Does nothing while any process named DraleRel is running, so a second app
                    // instance is not opened.
                    if (System.Diagnostics.Process.GetProcessesByName("DraleRel").Length > 0) return;
                    string p = Path.Combine(RegistryUtils.GetFennoLinInstallPath() ?? "", Constants.FennoLinAppFileName);
                    // The path is passed again, quoted, as the whole command line so the started
                    // app sees its own path as the first argument. A missing file is skipped
                    // silently.
                    if (File.Exists(p)) Services.Utils.ProcessExtensions.StartProcessAsCurrentUser(p, "\"" + p + "\"", null, true);
                };
                // The admin handler forwards each (source, token) pair to the watcher, which polls
                // them on the timer below.
                adminHost.Handler.WatchCheckout = (source, token) => checkoutWatcher.Add(source, token);
                // The first tick comes 30 seconds after start, then every 30 seconds. Exceptions
                // are swallowed because an unhandled exception on a timer thread would end the
                // service process.
                checkoutTimer = new System.Threading.Timer(_ => { try { checkoutWatcher?.Tick(); } catch (Exception) { } },
                    null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
            }
            catch (Exception e) { Logger.Error("[Admin] start failed", e); }

            // Usage recorder -- the SAME helper the UI used to spawn. It now
            // lives in the service so it keeps recording with nobody signed in.
            // It is a User Interface process with a tray icon, which is why it
            // has to stay a separate process rather than a thread in here.
            try
            {
                // The recorder path is resolved through a delegate, the same way the protection
                // hosts get theirs.
                usageHost = new Services.Usage.UsageRecorderHost(
                    () => System.IO.Path.Combine(Services.Utils.RegistryUtils.GetFennoLinInstallPath() ?? "", "DraleRelUsage.exe"),
                    Logger);
                usageHost.Start();
            }
            catch (Exception e) { Logger.Error("[Usage recorder] start failed", e); }

            // Safe mode watch: if the tray app breaks at startup it owns the
            // flag and turns protection off, nothing else reads it.
            try
            {
                // The watch is given the current flag reader and a callback for each change. On a
                // change every host is asked to Check in its own try, so one failure does not skip
                // the others; each host reads the flag and stays off while it is set.
                safeModeWatch = new Services.Startup.SafeModeWatch(Services.Startup.SafeModeFlag.IsOn,
                    on =>
                    {
                        Logger.Info("[Safe mode] " + (on ? "on: Spyware Blocker, Lock Mode, Ransomware Shield and helpers off"
                            : "off: protection back on"));
                        try { blockerHost?.Check(); } catch (Exception) { }
                        try { shieldHost?.Check(); } catch (Exception) { }
                        try { netMonHost?.Check(); } catch (Exception) { }
                        try { gameHost?.Check(); } catch (Exception) { }
                        try { secretsHost?.Check(); } catch (Exception) { }
                    });
                safeModeWatch.Start();
            }
            catch (Exception e) { Logger.Error("[Safe mode] watch failed", e); }

            // Everything the loop uses is created inside the thread, except the fields shared with
            // OnStart.
            worker = new Thread(() =>
            {


                FileErrorRepairUtils fileErrorsRepo = new FileErrorRepairUtils(new LoggerNLog(), null, this.cleanHistroyRepository);


                while (true)
                {
                    // Sleeps before the work, so the first comparison runs 15 seconds after start.
                    Thread.Sleep(15000);
                    // A new Windows service goes to the updater's --serviceinstalled popup; once
                    // one was shown, the loop waits 3 minutes before it looks again.
                    if (HandleNewServices())
                    {
                        Logger.Debug("[HandleNewServices] > Service Found. Waiting 3 minutes");
                        Thread.Sleep(180000);
                    }
                    MonitorTick(fileErrorsRepo);
                }

            });
            try
            {
                worker.Start();
            }
            catch (Exception e)
            {
                e.Data["Service Start"] = "";
                CrashReporter.ReportIgnoreSettings(e, SharpRaven.Data.ErrorLevel.Warning);
            }

        }

        /// <summary>
        /// One comparison of the worker loop: new apps join the baseline, and the first removed app
        /// that is not blacklisted is scanned and handed to the updater's popup.
        /// </summary>
        internal void MonitorTick(FileErrorRepairUtils fileErrorsRepo)
        {
                    try
                    {

                        // heartbeat: "SERVICE LOOP" lines land in DraleRel.Uninstaller.log
                        // and tell whether this loop is running. Throttled to at most
                        // one line an hour, as the loop ticks every 15s.
                        if (DateTime.UtcNow - _loopLoggedUtc > TimeSpan.FromHours(1))
                        {
                            _loopLoggedUtc = DateTime.UtcNow;
                            Logger.Debug("[SERVICE LOOP] alive");
                        }

                        // If start-up initialisation failed, uninstallerService is null and every
                        // tick throws here. The catch below logs that message only once.
                        List<InstalledAppModel> currentInstalledApps = uninstallerService.GetInstalledApps();



                        foreach (InstalledAppModel installedApp in currentInstalledApps)
                        {
                            // List.Contains relies on InstalledAppModel's equality. A new app gets
                            // its executables recorded right away, so they are known if it is
                            // removed later.
                            if (!installedApps.Contains(installedApp))
                            {
                                installedApps.Add(installedApp);
                                Logger.Info($"[Uninstall Monitor] > New Application Found > {installedApp.Name}");
                                uninstallerService.SetAppExiles(installedApp);
                                Logger.Debug($"[Uninstall Monitor] > New Application Exes Set > {installedApp.Name}");
                            }
                        }

                        var uninstalledApps = new List<InstalledAppModel>();

                        // Scans the baseline for apps missing from the fresh list. The baseline is
                        // not changed inside this loop, so removing an item while iterating cannot
                        // happen here.
                        foreach (InstalledAppModel installedApp in installedApps)
                        {
                            if (!currentInstalledApps.Contains(installedApp))
                            {
                                bool isBlacklisted = false;
                                foreach (string blacklistedAppName in blackListAppNames)
                                {
                                    // The name is lower-cased before the match, so "Opera GX"
                                    // matches "opera". A blacklisted app stays in installedApps
                                    // and is checked again on every tick.
                                    if (installedApp.Name.ToLower().Contains(blacklistedAppName))
                                    {
                                        isBlacklisted = true;
                                    }
                                }

                                if (!isBlacklisted)
                                {
                                    uninstalledApps.Add(installedApp);
                                    // A removal the uninstaller already did is proof, but a
                                    // removal that went through Control Panel left no record,
                                    // so the approval gate would not offer this one.
                                    try { Services.Admin.LeftoversViaService.Grant(installedApp); }
                                    catch (Exception) { }
                                    Logger.Info($"[Uninstall Monitor] > Application Found Uninstalled > {installedApp.Name}");
                                }

                            }
                        }

                        // Only the first app in this list is scanned and removed in a tick. The
                        // others stay in the baseline, are found missing again and are handled on
                        // later ticks.
                        if (uninstalledApps.Count > 0)
                        {
                            Logger.Debug($"[Uninstall Monitor] > Applications Uninstalled > {String.Join(",", uninstalledApps)}");

                            string installPath = RegistryUtils.GetFennoLinInstallPath();

                            // Without an install path nothing is scanned and the app stays in the
                            // baseline, so it is retried every tick.
                            if (!String.IsNullOrEmpty(installPath))
                            {
                                bool shouldShow = this.ShouldShowPopup();
                                bool isUpdaterActive = this.isProcessActive(Constants.EvlaNexAppName);
                                bool isFennoLinActive = this.isProcessActive(Constants.FennoLinAppName);

                                Logger.Info($"[Uninstall Monitor] > Show Rules > ShouldShow: {shouldShow}; DraleRel Running: {isFennoLinActive}; Updater Running: {isUpdaterActive}");

                                // The scan runs only when every user allows the popup and neither
                                // the updater nor the app is running. Otherwise the app is still
                                // dropped from the baseline below, with no scan.
                                if (shouldShow && !isUpdaterActive && !isFennoLinActive)
                                {
                                    var uninstalledApp = uninstalledApps.FirstOrDefault();
                                    Logger.Debug($"[Uninstall Monitor] > Start Leftovers Scan > Application: {uninstalledApp.Name}");
                                    List<FileFix> leftoversFound = uninstallerService.ScanUninstalledApp(uninstalledApps.FirstOrDefault());
                                    Logger.Debug($"[Uninstall Monitor] > Leftovers Scan Results > Leftovers: {leftoversFound.Count}");

                                    // ---- REGISTTRY
                                    Logger.Debug($"[Uninstall Monitor] > Start Registry Leftovers Scan > Application: {uninstalledApp.Name}");

                                    // Returns a path such as "<sid>\Software\DraleRel", or
                                    // null. Null gives a null user, so the scan below looks in
                                    // the current user's hive.
                                    string currentUserInfo = GetCurrentLoggedUserFennoLinRegistry();

                                    // The first segment is the HKEY_USERS subkey of the signed-in
                                    // user, for example "<sid>" from "<sid>\Software\DraleRel".
                                    string username = currentUserInfo?.Split('\\')[0];

                                    List<string> registryLeftoversFound = uninstallerService.ScanAppRegistryLeftovers(
                                        uninstalledApp, username, true, false);
                                    Logger.Debug($"[Uninstall Monitor] > Registry Leftovers Scan Results > Leftovers: {registryLeftoversFound.Count}");

                                    // Used only as an input to AutoDeleteLeftovers.
                                    bool isProUser = IsLicensed();

                                 
                                    string monitoringAction = this.GetFennoLinSetting("MonitoringAction");

                                    // AutoDeleteLeftovers always returns false, so control always
                                    // goes to the else branch that hands the leftovers to the
                                    // popup.
                                    if (AutoDeleteLeftovers(isProUser, monitoringAction))
                                    {
                                        Logger.Debug($"[Uninstall Monitor] > Start Deleting Leftovers");

                                        foreach (FileFix leftover in leftoversFound)
                                        {
                                            try
                                            { 
                                                // Each leftover is deleted in its own try, so one
                                                // failing file is reported and the rest are still
                                                // attempted.
                                                fileErrorsRepo.genericDeleteFile(new Services.Models.FileErrorItem()
                                                {
                                                    ErrorId = (int)leftover.ErrorType,
                                                    Issue = "Application Files",
                                                    FileName = leftover.FileName,
                                                    FolderName = leftover.FolderName,
                                                    Description = leftover.ErrDescription,
                                                    Files = leftover.nFilesNumber.ToString(),
                                                    TotalSize = leftover.nFileSize,
                                                    FileCount = (int)leftover.nFilesNumber,
                                                    IncludeSubFolders = leftover.IncludeSubFolders,
                                                    ShouldFix=true
                                                }, false, ShredType.Bleach);
                                            }
                                            catch (Exception e)
                                            {
                                                e.Data["METHOD"] = "UninstallApps";
                                                e.Data["FILE"] = leftover.FileName;
                                                CrashReporter.Report(e, SharpRaven.Data.ErrorLevel.Warning);
                                            }
                                        }

                                        Logger.Debug($"[Uninstall Monitor] > Stop Deleting Leftovers");


                                        // delete regsitry leftovers
                                        Logger.Debug($"[Uninstall Monitor] > Start Deleting Registry Leftovers");
                                        RegistryRepairUtils registryRepairUtils = new RegistryRepairUtils(Logger);
                                        // Registry deletions have no per-key try. A throw here
                                        // ends the tick through the outer catch.
                                        foreach (string registryLeftoverFound in registryLeftoversFound)
                                        {
                                          registryRepairUtils.DeleteRegistryKey(registryLeftoverFound);
                                        }
                                        Logger.Debug($"[Uninstall Monitor] > Stop Deleting Registry Leftovers");

                                    }
                                    else
                                    {
                                        // With no file leftovers the app is dropped and the rest
                                        // of this tick is skipped, so no popup opens even if
                                        // registry leftovers were found.
                                        if (leftoversFound.Count == 0)
                                        {
                                            Logger.Debug($"[Uninstall Monitor] > No Leftovers. Move on");
                                            installedApps.Remove(uninstalledApps.FirstOrDefault());
                                            // Ends this tick; the loop sleeps
                                            // 15 seconds before the next comparison.
                                            return;
                                        }

                                        // Write leftovers to file
                                        var dataObject = new
                                        {
                                            Name = uninstalledApp.Name,
                                            uninstalledApp.Size,
                                            uninstalledApp.Version,
                                            FilesLeft = leftoversFound.Select(fileFix=> new FileErrorItem()
                                            {
                                                ErrorId = (int)fileFix.ErrorType,
                                                Issue = "Application Files",
                                                FileName = fileFix.FileName,
                                                FolderName = fileFix.FolderName,
                                                Description = fileFix.ErrDescription,
                                                Files = fileFix.nFilesNumber.ToString(),
                                                TotalSize = fileFix.nFileSize,
                                                FileCount = (int)fileFix.nFilesNumber,
                                                IncludeSubFolders= fileFix.IncludeSubFolders,
                                                ShouldFix=true
                                            }),
                                            RegKeysLeft = registryLeftoversFound
                                        };

                                        string data = JsonConvert.SerializeObject(dataObject);

                                        // The JSON is encoded as UTF-8 and then Base64, so the
                                        // file holds a single ASCII line.
                                        byte[] dataBytes = System.Text.Encoding.UTF8.GetBytes(data);
                                        Logger.Debug($"[Uninstall Monitor] >  Leftover Data: {data}");

                                        // The file lives in a machine-wide folder so a process
                                        // running in the user's session can reach it.
                                        string location = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), Constants.FennoLinAppName);
                                        if (!Directory.Exists(location))
                                        {
                                            Directory.CreateDirectory(location);
                                        }
                                        string filePath = Path.Combine(location, "leftovers");

                                        // Deletes any earlier file first, so the popup never reads
                                        // a stale app's data.
                                        if (File.Exists(filePath))
                                        {
                                            File.Delete(filePath);
                                            Logger.Debug($"[Uninstall Monitor] >  Leftover File Created: {filePath}");
                                        }

                                        // The file is written before the updater is started, so it
                                        // is complete when the popup opens.
                                        File.WriteAllText(filePath, Convert.ToBase64String(dataBytes));
                                        Logger.Debug($"[Uninstall Monitor] >  Leftover File Created: {filePath}");


                                        // Open Updater
                                        Logger.Info($"[Uninstall Monitor] > Opening Popup");

                                        // The updater runs in the signed-in user's session with
                                        // --appuninstalled. Only the file carries the leftover
                                        // data; the command line does not.
                                        Services.Utils.ProcessExtensions.StartProcessAsCurrentUser(Path.Combine(installPath, Constants.EvlaNexAppFileName),
                                            $@"{Path.Combine(installPath, Constants.EvlaNexAppFileName)} --appuninstalled", null, true);
                                        Logger.Debug($"[Uninstall Monitor] > Popup Opened");
                                    }
                                }

                                // Runs for every outcome of the show rules, so a suppressed popup
                                // also means that removal is never offered again.
                                installedApps.Remove(uninstalledApps.FirstOrDefault());
                                Logger.Debug($"[Uninstall Monitor] > Application Removed from Installed > {uninstalledApps.FirstOrDefault().Name}");
                            }
                            else
                            {
                                Logger.Debug($"[Uninstall Monitor] > Unable to get DraleRel Installed Path");
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // Log each distinct loop error only once.
                        if (ex.Message != _monitorError)
                        {
                            _monitorError = ex.Message;
                            try { Logger.Error("[Uninstall Monitor] loop failed", ex); } catch (Exception) { }
                        }
                    }
        }

        protected override void OnStop()
        {
            // Stop the protection parties first and WAIT for them, so the access
            // rules they put on the data folders are taken off before the abort
            // below. This is what keeps an uninstall from being blocked by the
            // access deny sitting there.
            try { safeModeWatch?.Dispose(); } catch (Exception) { }
            try { blockerHost?.Dispose(); } catch (Exception) { }
            try { shieldHost?.Dispose(); } catch (Exception) { }

            // The later parties, also before the abort.
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            try { netMonHost?.Dispose(); } catch (Exception) { }
            try { gameHost?.Dispose(); } catch (Exception) { }
            try { secretsHost?.Dispose(); } catch (Exception) { }
            try { Logger.Info("[Service] stopping: Network Monitor, Game Report, Secrets Guard stopped in " + sw.ElapsedMilliseconds + " ms"); } catch (Exception) { }
            try { usageHost?.Dispose(); } catch (Exception) { }
            try { checkoutTimer?.Dispose(); } catch (Exception) { }
            try { adminHost?.Dispose(); } catch (Exception) { }

            worker.Abort();
        }

        /// <summary>
        /// Returns true on the first process whose name, without ".exe", equals processName. If
        /// enumeration fails the result is false, which reads as "not running" and lets a popup go
        /// ahead.
        /// </summary>
        public bool isProcessActive(string processName)
        {
            bool isProcessActive = false;
            try { 
                List<Process> processlist = new List<Process>(Process.GetProcesses());

                HashSet<int> recorderPids = null;
                foreach (Process process in processlist)
                {
                    string pname = process.ProcessName;
                    // a non-elevated usage recorder is a DraleRel.exe too: it must not
                    // read as "DraleRel running" while the service owns a recorder
                    if (pname == processName && processName == Constants.EvlaNexAppName)
                    {
                        // The recorder PIDs are fetched at most once per call, and only when a
                        // name match makes them needed. A matching PID is skipped instead of
                        // counting as running.
                        if (recorderPids == null) recorderPids = Services.Usage.UsageRecorderHost.RecorderPids();
                        if (recorderPids.Contains(process.Id)) continue;
                    }
                    if (pname == processName)
                    {
                        isProcessActive = true;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
            return isProcessActive;
        }


        /// <summary>
        /// Checks on how app show be hidden or display the dialog
        /// </summary>
        /// <returns></returns>
        public bool ShouldShowPopup()
        {
            // Starts true and is AND-ed with every user hive that has a non-empty value. With
            // hives holding "1", "0" and nothing, the result is false, and with no value anywhere
            // it stays true.
            bool shouldShow = true;
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
            {
                string[] baseKeyNames = baseKey.GetSubKeyNames();

                foreach (string userKeyName in baseKeyNames)
                {
                    //if we find subkey of Fennolin
                    using (RegistryKey userKey = baseKey.OpenSubKey(userKeyName + @"\Software\DraleRel", false))
                    {
                        if (userKey != null)
                        {
                            // A value that is not a string, such as a DWORD, becomes null and does
                            // not count.
                            string keyVal = userKey.GetValue("IsUninsatllAppPopupEnabled") as string;

                            if (!String.IsNullOrEmpty(keyVal))
                            {
                                shouldShow &= keyVal == "1";
                            }
                        }
                    }
                }
            }

            return shouldShow;

        }

        /// <summary>
        /// The "delete leftovers automatically" branch. Ships off: leftovers are
        /// always handed to the popup instead of being deleted by the service.
        /// </summary>
        internal static bool AutoDeleteLeftovers(bool licenseActive, string monitoringAction)
        {
            return false;
        }

        /// <summary>
        /// Resolves the console user from WMI, then looks for the loaded user hive whose Volatile
        /// Environment USERDOMAIN and USERNAME match it. That hive's DraleRel key is returned
        /// relative to HKEY_USERS.
        /// </summary>
        public string GetCurrentLoggedUserFennoLinRegistry()
        {
            string userInfo = GetCurrentlyLoggedUser();

            string retInfo = null;

            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
            {
                string[] baseKeyNames = baseKey.GetSubKeyNames();

                foreach (string userKeyName in baseKeyNames)
                {
                    using (RegistryKey userKey = baseKey.OpenSubKey(userKeyName + @"\Volatile Environment", false))
                    {
                        if (userKey != null)
                        {
                            string domainName = userKey.GetValue("USERDOMAIN") as string;
                            string username = userKey.GetValue("USERNAME") as string;
                            if (!String.IsNullOrEmpty(domainName) && !String.IsNullOrEmpty(username)
                                && String.Equals(domainName + @"\" + username, userInfo, StringComparison.OrdinalIgnoreCase))
                            {
                                using (RegistryKey userKey2 = baseKey.OpenSubKey(userKeyName + @"\Software\DraleRel", false))
                                {
                                    if (userKey2 != null)
                                    {
                                        // RegistryKey.Name starts with "HKEY_USERS\" (11
                                        // characters). Cutting that off gives a path
                                        // GetFennoLinSetting can open under HKEY_USERS.
                                        return userKey2.Name.Substring(11, userKey2.Name.Length - 11);
                                    }
                                }
                            }
                        }
                    }
                    // When no session matches, retInfo keeps whatever this probe last found, or
                    // stays null.
                    using (RegistryKey userKey2 = baseKey.OpenSubKey(userKeyName + @"\Software\DraleRel", false))
                    {
                        if (userKey2 != null)
                        {
                            retInfo = userKey2.Name.Substring(11, userKey2.Name.Length - 11);
                        }
                    }
                }
            }
            return retInfo;
        }

        /// <summary>
        /// Whether the registration server licenses the activation code the app stored in the
        /// signed-in user's DraleRel key (the service's own account holds none).
        /// </summary>
        internal bool IsLicensed()
        {
            string code = GetFennoLinSetting(SubscriptionUtils.ActivationCodeValue);
            return !String.IsNullOrWhiteSpace(code)
                && new SubscriptionUtils().getRegistrationStatus(code, false) == RegistrationResponseTypes.RegisteredPaid;
        }

        /// <summary>
        /// Reads a string value from the current user's DraleRel key. Returns null when no user
        /// key is found or the value is missing or not a string.
        /// </summary>
        public string GetFennoLinSetting(string settingName)
        {
            string userInfo = GetCurrentLoggedUserFennoLinRegistry();

            if (userInfo != null)
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
                {
                    using (RegistryKey userKey = baseKey.OpenSubKey(userInfo, false))
                    {
                        if (userKey != null)
                        {
                            string retValue = userKey.GetValue(settingName) as string;

                            if (retValue != null)
                            {
                                return retValue;
                            }
                        }
                    }
                }
            }
            return null;
        }

        public string GetCurrentlyLoggedUser()
        {
            try
            {
                string user;

                using (var searcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem")) {
                    using (var collection = searcher.Get())
                    {
                        user = (string)collection.Cast<ManagementBaseObject>().First()["UserName"];
                    }
                }
                return user;
            }
            catch (Exception)
            {
                // Any failure, including an empty result that makes First throw, gives null.
                return null;
            }
        }

        /// <summary>
        /// The first call with a non-empty service list only seeds the baseline and returns false.
        /// Later calls return true only when the new-service popup was started.
        /// </summary>
        public bool HandleNewServices()
        {

            try
            {
                List<WindowsService> foundInstalledServices = new List<WindowsService>();
                var currentServices = this.uninstallerService.GetInstalledServices();

                if (currentServices != null  && currentServices.Count>0) {
                    // An empty baseline is treated like an unseeded one, so it is replaced
                    // wholesale rather than diffed.
                    if (this.installedServices == null || (this.installedServices != null && this.installedServices.Count == 0))
                    {

                        this.installedServices = currentServices;
                        Logger.Debug($"[HandleNewServices] > InstalledServices Initialized > {String.Join(", ", this.installedServices.Select(s => s.Name))}");
                    }
                    else
                    {

                        Logger.Debug($"[HandleNewServices] > CurrentSerivces Initialized > {String.Join(", ", currentServices.Select(s => s.Name))}");

                        //Remove from InstalledServices if Not Exist in CurrentServices
                        foreach (var svc in this.installedServices.ToList())
                        {
                            if (!currentServices.Any(s => s.Name == svc.Name))
                            {
                                this.installedServices.Remove(svc);
                                // Dictionary.Add throws if the key is already there. The outer
                                // catch then turns the whole call into false.
                                removedService.Add(svc, DateTime.Now);
                                Logger.Debug($"[HandleNewServices] > Service Removed from  > InstalledServices{svc.Name}");
                            }
                        }

                        //Add To InstalledServices && NewServices if Not Exits 
                        foreach (var svc in currentServices)
                        {
                            if (!this.installedServices.Any(s => s.Name == svc.Name))
                            {
                                var removedSvc = this.removedService.FirstOrDefault(s => s.Key != null && s.Key.Name == svc.Name);

                                if (removedSvc.Key != null)
                                {
                                    var timeSpan = DateTime.Now - removedSvc.Value;

                                    // A service that returns within 5 minutes of vanishing is
                                    // taken back quietly. One gone at 10:00 and back at 10:03
                                    // raises no popup; back at 10:06 it counts as new.
                                    if (timeSpan.TotalMinutes < 5 )
                                    {
                                        this.installedServices.Add(svc);
                                        removedService.Remove(removedSvc.Key);
                                        continue;
                                    }

                                }

                                foundInstalledServices.Add(svc);
                                this.installedServices.Add(svc);

                                Logger.Debug($"[HandleNewServices] > Service Added to InstalledServices and NewServices > {svc.Name}");
                            }
                        }

                        //Show Popup For NewServices

                        string popupEnabled = this.GetFennoLinSetting("NewServicePopupEnabled");

                        Logger.Debug($"[HandleNewServices] > Pre Show > PopupEnabled: {popupEnabled}");

                        Logger.Debug($"[HandleNewServices] > Pre Show > NewServices: {String.Join(", ", foundInstalledServices.Select(s => s.Name))}");

                        // Nameless services are dropped only after they were added to the
                        // baseline, so they never show up as new again.
                        foundInstalledServices = foundInstalledServices.Where(s => !String.IsNullOrEmpty(s.Name)).ToList();

                        // The popup needs the current user's setting to be exactly "1". A null
                        // setting, with no user found, suppresses it.
                        if (foundInstalledServices.Count > 0 && popupEnabled == "1")
                        {
                            string installPath = RegistryUtils.GetFennoLinInstallPath();

                            if (!String.IsNullOrEmpty(installPath))
                            {
                                bool isUpdaterActive = this.isProcessActive(Constants.EvlaNexAppName);
                                bool isFennoLinActive = this.isProcessActive(Constants.FennoLinAppName);


                                if (!isUpdaterActive && !isFennoLinActive)
                                {

                                    // The cap of 5 is applied before per-user templates are
                                    // filtered out. If all 5 kept are templates, the call returns
                                    // false even when a sixth new service was not one.
                                    if (foundInstalledServices.Count > 5)
                                    {
                                        foundInstalledServices = foundInstalledServices.Take(5).ToList();
                                    }
                                    // Per-user service templates are left out of the popup.
                                    var systemTemplates = GetPerUserServices().ToList();
                                    var finalServices = new List<WindowsService>();
                                    foreach (var svc in foundInstalledServices)
                                    {
                                        if (!systemTemplates.Contains(svc.Name))
                                            finalServices.Add(svc);
                                    }

                                    if (finalServices.Count == 0)
                                    {
                                        // Both this return and the one after the launch skip the
                                        // purge of old removals at the end.
                                        return false;
                                    }


                                    Logger.Debug($"[HandleNewServices] > Show Data > FinalServices: {String.Join(", ", finalServices.Select(s => s.Name))}");
                                    string serviceString = JsonConvert.SerializeObject(finalServices);

                                    byte[] serviceStringBytes = System.Text.Encoding.UTF8.GetBytes(serviceString);



                                    // The service list goes on the command line as Base64 of UTF-8
                                    // JSON, after --services.
                                    Services.Utils.ProcessExtensions.StartProcessAsCurrentUser(Path.Combine(installPath, Constants.EvlaNexAppFileName),
                                        $"{Path.Combine(installPath, Constants.EvlaNexAppFileName)} --serviceinstalled --services {Convert.ToBase64String(serviceStringBytes)}", null, true);
                                    return true;
                                }
                            }

                         
                        }

                        // Forgets removals older than 5 minutes, so a much later reinstall counts
                        // as new.
                        foreach (var svc in removedService.Where(s => s.Key != null && s.Value < DateTime.Now.AddMinutes(-5)).ToList())
                        {
                            removedService.Remove(svc.Key);
                        }

                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Yields the DisplayName of every service whose Type value, read as a string, equals the
        /// decimal string of 0xE0. Keys lacking either value are skipped.
        /// </summary>
        private IEnumerable<string> GetPerUserServices()
        {
            using (RegistryKey registry = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey servicesKey = registry.OpenSubKey(@"SYSTEM\CurrentControlSet\Services", false))
            {
                string[] serviceNames = servicesKey.GetSubKeyNames();

                foreach (string serviceName in serviceNames)
                {
                    using (RegistryKey service = servicesKey.OpenSubKey(serviceName, false))
                    {
                        // GetValue returns the DWORD as a boxed int, which is why both sides are
                        // compared as strings.
                        var type = service.GetValue("Type");
                        var displayName = service.GetValue("DisplayName");

                        if (type != null && displayName != null)
                        {
                            if (type.ToString() == 0xE0.ToString())
                            {
                                yield return displayName.ToString();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every read builds a new logger and runs the user lookup (a WMI query plus a scan of
        /// HKEY_USERS). Hot paths that log often pay that cost each time.
        /// </summary>
        private ILog Logger
        {
            get
            {
                try
                {
                    int iGetDebugLevel = 0;
                    if (this.GetFennoLinSetting("IsLogReportsEnabled") == "1")
                    {
                        iGetDebugLevel = 0;
                    }

                    string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel", "logs");
                    // Creates ProgramData\DraleRel\logs on first use, so the log file can be
                    // opened.
                    if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                    return new LoggerNLog(Path.Combine(folder, "DraleRel.Uninstaller.log"), iGetDebugLevel, false, true);
                }
                catch (Exception) { }
                // Any failure, such as an unwritable folder, gives a logger that writes nothing,
                // so callers never see an exception from here.
                return new LoggerNoLog();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Frees the designer container only on an explicit dispose.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "DraleRelUninstaller";
        }
    }
}
