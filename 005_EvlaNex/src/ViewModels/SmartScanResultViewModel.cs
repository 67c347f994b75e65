/*
 * Backs the popup shown after a smart scan; it runs its own scan synchronously in the constructor
 * and totals what it finds. Scan resolves services from the container and loads the rules first.
 * It then runs the file scanner, the application scanner and the registry scanner, plus a spyware
 * scan over Program Files paths for paid registrations only, blocking on each. Cookie findings
 * become the tracker count and other file findings the junk size, though values passed on in
 * App.APP_PARAMS replace them afterwards. The commands either start the main app's scan and exit,
 * or store the notification setting.
 */
using Autofac;
using Microsoft.Practices.ServiceLocation;
using Prism.Commands;
using Prism.Mvvm;
using Services;
using Services.Antispyware;
using Services.AppScanner;
using Services.Definitions;
using Services.Interfaces;
using Services.Interfaces.Antispyware;
using Services.Interfaces.AppScanner;
using Services.Localization;
using Services.Models;
using Services.Models.Antispyware;
using Services.Settings;
using Services.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace EvlaNex.ViewModels
{
    public class SmartScanResultViewModel : BindableBase
    {
        private IReminderService _reminderService;

        private ulong _junkFileSize;
        private string _junkText;
        private uint _trackers;
        private long totalItemsFound;
        private bool shouldShowPopup;
        private bool isMouseOver;

        public SmartScanResultViewModel(IReminderService reminderService)
        {
            _reminderService = reminderService;
            StartFennoLinCommand = new DelegateCommand(StartFennoLin);
            ToggleSmartScanService = new DelegateCommand(ExecuteToggleSmartScanService);
            IsMouseOver = false;
            // the "show results" tick is kept in the scan-notifications setting
            ShouldShowPopup = !RegistryUtils.GetRegistrySettingValue("DisableScanNotifications", false, false);

            // Must run before the assignments below: Scan resets _trackers, and those lines
            // overwrite its results when values were passed on.
            Scan();

            // what the smart scan passed on (--smjunk "1.2 GB", --smtrackers 4) is shown as given
            _junkText = string.IsNullOrEmpty(App.APP_PARAMS.SmartJunk) ? null : App.APP_PARAMS.SmartJunk;
            uint trackers;
            // A missing, empty or non-numeric value fails TryParse and keeps the count computed by
            // Scan.
            if (uint.TryParse(App.APP_PARAMS.SmartTrackers, out trackers))
                _trackers = trackers;
        }
        private void Scan()
        {
            List<FileFix> fileFixes = new List<FileFix>();
            var cancellationTokenSource = new CancellationTokenSource();
            // Taken from the global service locator, so construction requires the locator to be
            // set up with the container.
            IContainer container = ServiceLocator.Current.GetInstance<IContainer>();

            // Logger
            ILog logger = container.Resolve<ILog>();

            var isLoggingEnabled = RegistryUtils.GetRegistrySettingValue("IsLogReportsEnabled", true, true);
            if (isLoggingEnabled)
            {
                logger.ConfigLogger("SmartScanLog.txt", 0, false, false);                
            }

            // FileScanner
            var fileScannerFactory = container.Resolve<Func<IFileScanner>>();

            // RulesEngine
            var rulesEngine = container.Resolve<IRulesEngine>();
            // Rules must be loaded before GetActiveFileRules and GetActiveRegistryRules are read
            // below; Wait blocks the constructing thread until they are.
            rulesEngine.Load().Wait();

            // Scanner settings
            IScannerSettings settings = new ScannerSettings(logger)
            {
                RegistryErrors = new RegistryScanSections(true),
                Chrome = new ChromeScanOptions(false) { IsChromeTrackingCookiesEnabled = true, IsChromeInternetCacheEnabled = true },
                Edge = new EdgeScanOptions(false) { IsEdgeTrackingCookiesEnabled = true, IsEdgeInternetCacheEnabled = true },
                Firefox = new FirefoxScanOptions(false) { IsFirefoxTrackingCookiesEnabled = true, IsFirefoxInternetCacheEnabled = true },
                InternetExplorer = new InternetExplorerScanOptions(false) { IsIETrackingCookiesEnabled = true, IsIETemporaryFilesEnabled = true },
                Opera = new OperaScanOptions(false) { IsOperaTrackingCookiesEnabled = true, IsOperaInternetCacheEnabled = true },
                progressStatus = new ScanProgressStatus() { liveStatistics = new UsageStatisticsUtils(logger) }
            };

            // Result blocks until the file scan ends, and the scanner is disposed once its fixes
            // are copied.
            using (IFileScanner fileScanner = fileScannerFactory())
            {
                fileFixes.AddRange(fileScanner.Scan(settings, rulesEngine.GetActiveFileRules(), cancellationTokenSource.Token).Result);
            }

            // AppScanner
            IAppScannerService appScannerService = container.Resolve<IAppScannerService>();
            // Subscribed before ScanApplications runs so the Finish event carrying the errors is
            // handled; only FileFix entries are kept.
            appScannerService.AppScanProgressUpdated += (s, e) =>
            {
                if (e.Type == AppScanProgressEventTpye.Finish)
                {
                    fileFixes.AddRange(e.Errors.Where(err => err is FileFix).Select(err => (FileFix)err).ToList());
                }
            };
            // Blocks until the application scan task completes.
            appScannerService.ScanApplications(appScannerService.GetApplicationsToScan(), cancellationTokenSource.Token).Wait();

            // RegistryFixes
            var regFixes = new List<RegistryFix>();
            using (IRegistryScanner registryScanner = container.Resolve<Func<IRegistryScanner>>().Invoke())
            {
                regFixes.AddRange(registryScanner.Scan(settings, rulesEngine.GetActiveRegistryRules(), cancellationTokenSource.Token).Result);
            }

            // Adware
            var fileSpywares = new List<FileSpyware>();
            // Any status other than RegisteredPaid skips the spyware scan, leaving fileSpywares
            // empty and adding nothing to the total.
            var regStatus = new SubscriptionUtils().getRegistrationStatus("", false);
            if (regStatus == RegistrationResponseTypes.RegisteredPaid)
            {
                var scannerFactory = container.Resolve<IFileSpywareScannerFactory>();

                List<string> pathsToScan = new List<string>();
                // Collects the paths of every spyware option whose display name is exactly
                // "Program Files".
                PCUtils.GetSpywareOptionViewModels().Where(o => o.DisplayName == "Program Files").ToList().ForEach(o => pathsToScan.AddRange(o.Paths));
                var scanner = scannerFactory.Create(new FileSpywareScanSettings()
                {
                    TargetPaths = pathsToScan
                });
                fileSpywares.AddRange(scanner.Scan(cancellationTokenSource.Token, false));
            }

            // Both totals are reset so they reflect only this scan's file fixes.
            _junkFileSize = 0;
            _trackers = 0;
            // Cookie-type fixes add their file count to _trackers and every other fix adds its
            // byte size to _junkFileSize. A cookie fix of 3 files plus a cache fix of 2048 bytes
            // gives 3 trackers and 2048 bytes of junk.
            foreach (FileFix f in fileFixes)
            {
                if (f.ErrorType == ErrorTypes.TrackingCookie ||
                    f.ErrorType == ErrorTypes.FaceBookCookie ||
                    f.ErrorType == ErrorTypes.AmazonCookie ||
                    f.ErrorType == ErrorTypes.GoogleCookie ||
                    f.ErrorType == ErrorTypes.SEARCH_BOOKMARKS_COOKIES ||
                    f.ErrorType == ErrorTypes.SEARCH_COOKIE ||
                    f.ErrorType == ErrorTypes.HISTORY_COOKIE ||
                    f.ErrorType == ErrorTypes.SEARCH_HISTORY_COOKIES)
                {
                    _trackers += (uint)f.nFilesNumber;
                }
                else
                {
                    _junkFileSize += f.nFileSize;
                }
            }
            // Counts fix entries, not files or bytes: two file fixes, one registry fix and no
            // spyware give 3.
            TotalItemsFound = fileFixes.Count + regFixes.Count + fileSpywares.Count;
        }

        public ulong JunkFileSize
        {
            get
            {
                return _junkFileSize;
            }
            set
            {
                _junkFileSize = value;
            }
        }

        /// <summary>The junk found: the size the smart scan passed on, else the size found here.</summary>
        public string JunkText
        {
            get { return _junkText ?? Loc.Bytes((long)_junkFileSize); }
        }

        public uint Trackers
        {
            get
            {
                return _trackers;
            }

            set
            {
                _trackers = value;
            }
        }

        public long TotalItemsFound
        {
            get { return totalItemsFound; }
            set { SetProperty(ref totalItemsFound, value); }
        }

        public bool ShouldShowPopup
        {
            get { return shouldShowPopup; }
            set { SetProperty(ref shouldShowPopup, value); }
        }

        public bool IsMouseOver
        {
            get { return isMouseOver; }
            set { SetProperty(ref isMouseOver, value); }
        }

        public ICommand StartFennoLinCommand { get; private set; }

        public ICommand ToggleSmartScanService { get; private set; }

        private void StartFennoLin()
        {
            var psiFennolin = new System.Diagnostics.ProcessStartInfo(FileUtils.GetPathOfFileInSameDirectory(Constants.FennoLinAppFileName),
                "/startscan --scanonly --popup smart-scan");

            try
            {
                System.Diagnostics.Process.Start(psiFennolin);
            }
            catch (System.ComponentModel.Win32Exception) { /* the user didn't allow privilege elevation */ }
            catch (Exception) { throw; }

            // Reached after a start or a declined elevation; other start failures are rethrown
            // first.
            Application.Current.Shutdown();
        }

        private void ExecuteToggleSmartScanService()
        {
            // as the weekly scan popup keeps its tick: ticked shows the results
            RegistryUtils.SetRegistrySettingValue("DisableScanNotifications", !ShouldShowPopup);
        }
    }
}
