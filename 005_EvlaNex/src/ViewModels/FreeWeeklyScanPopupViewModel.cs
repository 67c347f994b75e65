/*
 * Scan-notification popup. The constructor takes junk and tracker figures from the launch
 * parameters, increments a registry count of notifications and tags popupSourceService. It then
 * runs a blocking scan: it fetches an update count in the background, followed by a file scan, an
 * application scan and a registry scan. The scan results replace the launch figures, and when the
 * combined total is 1000 or less the application shuts down. Otherwise the popup stays, and
 * StartTimerCommand counts 30 seconds down before publishing CloseWindowEvent.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Prism.Commands;
using Prism.Events;
using Services;
using Services.AppScanner;
using Services.Definitions;
using Services.Interfaces;
using Services.Reporsitories;
using Services.Settings;
using Services.Utils;
using EvlaNex.Events;
using Microsoft.Practices.ServiceLocation;
using Autofac;
using System.Timers;
using Services.Interfaces.Antispyware;
using Services.Interfaces.AppScanner;
using System.Linq;
using Services.Interfaces.SoftwareUpdater;
using System.Collections.Generic;
using Services.Models;

namespace EvlaNex.ViewModels
{
    class FreeWeeklyScanPopupViewModel : ReminderViewModel
    {
        readonly ISoftwareUpdaterService _updaterService;
        readonly IEventAggregator _eventAggregator;

        public FreeWeeklyScanPopupViewModel(IReminderService reminderService, ILog logger,
            IPopupSourceService popupSourceService, ISoftwareUpdaterService updaterService,
            IEventAggregator eventAggregator)
            : base(reminderService, logger, popupSourceService)
        {
            this.ToggleFreeScanNotificationCommand = new DelegateCommand(ExecuteToggleFreeScanNotification);

            ClosePopupCommand = new DelegateCommand(() =>
            {
                eventAggregator.GetEvent<CloseWindowInstantlyEvent>().Publish();
            });
            StartTimerCommand = new DelegateCommand(StartTimer);

            if (!string.IsNullOrEmpty(App.APP_PARAMS.SmartJunk))
            {
                // a size text ("1.2 GB") is not a byte count: the scan below sets the size then
                ulong junk;
                if (UInt64.TryParse(App.APP_PARAMS.SmartJunk, out junk)) this.JunkFileSize = junk;
            }

            if (!string.IsNullOrEmpty(App.APP_PARAMS.SmartTrackers))
            {
                // Non-numeric text throws FormatException out of the constructor; a parsed value
                // is later overwritten by the scan.
                this.Trackers = Int32.Parse(App.APP_PARAMS.SmartTrackers);
            }

            // The value read before the increment is the one reported: reading 4 stores "5" and
            // reports "4".
            var currScanNotificationCount = RegistryUtils.GetRegistryKeyValue<int>("ScanNotificationCount");
            RegistryUtils.SetRegistrySettingValue("ScanNotificationCount", (currScanNotificationCount + 1).ToString());

            popupSourceService.SourcePopup = "scan-notification";
            popupSourceService.ScanNotificationCount = currScanNotificationCount.ToString();

            _updaterService = updaterService;
            _eventAggregator = eventAggregator;
            // Scan runs last because it needs _updaterService, which is assigned just above.
            Scan();
        }

        public ICommand ToggleFreeScanNotificationCommand
        {
            get;
            private set;
        }

        public ICommand ClosePopupCommand
        {
            get;
            private set;
        }

        public ICommand StartTimerCommand
        {
            get;
        }

        /// <summary>
        /// Starts at 30. Each set also recomputes TimerProgress as value / 30 × 360, so 30 gives
        /// 360, 15 gives 180 and 0 gives 0.
        /// </summary>
        private int _timeLeft = 30;
        public int TimeLeft
        {
            get { return _timeLeft; }
            set
            {
                SetProperty(ref _timeLeft, value);
                this.TimerProgress = value / 30.0 * 360;
            }
        }

        double _timerProgress;
        public double TimerProgress
        {
            get { return _timerProgress;}
            set
            {
                SetProperty(ref _timerProgress, value);
            }
        }

        /// <summary>
        /// Each call builds a new DispatcherTimer that ticks on the UI thread once a second; when
        /// TimeLeft reaches 0, it stops and publishes CloseWindowEvent.
        /// </summary>
        private void StartTimer()
        {
            // Initialize a timer
            System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += (s, e) =>
            {
                TimeLeft--;
                if (TimeLeft <= 0)
                {
                    timer.Stop();
                    _eventAggregator.GetEvent<CloseWindowEvent>().Publish();
                }
            };
            timer.Start();
        }


        bool shouldHidePopup;
        public bool ShouldHidePopup
        {
            get { return shouldHidePopup; }
            set { SetProperty(ref shouldHidePopup, value); }
        }

        private ulong junkFileSize;
        public ulong JunkFileSize
        {
            get { return junkFileSize; }
            set { SetProperty(ref junkFileSize, value); }
        }

        private int trackers;
        public int Trackers
        {
            get { return trackers; }
            set { SetProperty(ref trackers, value); }
        }

        private int availableUpdates;
        public int AvailableUpdates
        {
            get
            {
                return availableUpdates;
            }
            set
            {
                SetProperty(ref availableUpdates, value);
            }
        }

        private int registryIssues;
        public int RegistryIssues
        {
            get
            {
                return registryIssues;
            }
            set
            {
                SetProperty(ref registryIssues, value);
            }
        }

        /// <summary>
        /// Summed on every read from the four counts; no change notification is raised for it when
        /// one of its parts changes.
        /// </summary>
        public ulong TotalIssues
        {
            get
            {
                return (ulong)(JunkFileSize + (ulong)Trackers + (ulong)RegistryIssues + (ulong)AvailableUpdates);
            }
        }

        /// <summary>
        /// Stores ShouldHidePopup as is, without inversion, under "DisableScanNotifications".
        /// </summary>
        private void ExecuteToggleFreeScanNotification()
        {
            RegistryUtils.SetRegistrySettingValue("DisableScanNotifications", ShouldHidePopup);
        }

        private void Scan()
        {
            // Software updates
            _updaterService.GetSoftwareUpdatesAsync().ContinueWith(task =>
            {

                // The continuation sets AvailableUpdates to the number of updates returned,
                // separately from the blocking scans below.
                if (task.IsCompleted)
                {
                    this.AvailableUpdates = task.Result.Count();
                }
                else
                {
                    this.AvailableUpdates = 0;
                }

            });


            // full scan
            List<FileFix> errors = new List<FileFix>();
            var tokenSource = new CancellationTokenSource();
            // The logger, rules engine, scanners and app scanner are all resolved from this
            // container, obtained through ServiceLocator.
            var container = ServiceLocator.Current.GetInstance<IContainer>();

            var logger = container.Resolve<ILog>();

            // Logging to SmartScanLog.txt is configured only when "IsLogReportsEnabled" is on
            // (default true).
            if (RegistryUtils.GetRegistrySettingValue<bool>("IsLogReportsEnabled", true))
                logger.ConfigLogger("SmartScanLog.txt", 0, false, false);

            Func<IFileScanner> _fileScannerFactory = container.Resolve<Func<IFileScanner>>();
            var rulesEngine = container.Resolve<IRulesEngine>();
            // Rules are loaded synchronously before any scanner asks for the active rules.
            rulesEngine.Load().Wait();

            // Registry sections are enabled. Each browser's options start from false, and then
            // only tracking cookies and cache or temporary files are switched on.
            IScannerSettings settings = new ScannerSettings(logger)
            {
                RegistryErrors = new RegistryScanSections(true),
                Chrome = new ChromeScanOptions(false)
                {
                    IsChromeTrackingCookiesEnabled = true,
                    IsChromeInternetCacheEnabled = true
                },
                Edge = new EdgeScanOptions(false)
                {
                    IsEdgeTrackingCookiesEnabled = true,
                    IsEdgeInternetCacheEnabled = true
                },
                Firefox = new FirefoxScanOptions(false)
                {
                    IsFirefoxTrackingCookiesEnabled = true,
                    IsFirefoxInternetCacheEnabled = true
                },
                InternetExplorer = new InternetExplorerScanOptions(false)
                {
                    IsIETrackingCookiesEnabled = true,
                    IsIETemporaryFilesEnabled = true,
                },
                Opera = new OperaScanOptions(false)
                {
                    IsOperaTrackingCookiesEnabled = true,
                    IsOperaInternetCacheEnabled = true
                },
                progressStatus = new ScanProgressStatus()
                {
                    liveStatistics = new UsageStatisticsUtils(logger)
                }
            };

            // The scanner is disposed once its blocking Result has been read.
            using (var fileScanner = _fileScannerFactory())
            {
                errors.AddRange(fileScanner.Scan(settings, rulesEngine.GetActiveFileRules(), tokenSource.Token).Result);
            }

            var _appScannerService = container.Resolve<IAppScannerService>();

            // Subscribed before ScanApplications starts; on the Finish event, only its FileFix
            // errors are added to the file errors.
            _appScannerService.AppScanProgressUpdated += (ss, ee) =>
            {
                if (ee.Type == AppScanProgressEventTpye.Finish)
                {
                    errors.AddRange(ee.Errors.Where((err) => err is FileFix).Select((err) => err as FileFix).ToList());
                }
            };

            var apps = _appScannerService.GetApplicationsToScan();

            var commonErrors = _appScannerService.ScanApplications(apps, tokenSource.Token);

            // Blocks until the application scan task completes.
            commonErrors.Wait();

            List<RegistryFix> registryErrors = new List<RegistryFix>();
            var _registryScannerFactory = container.Resolve<Func<IRegistryScanner>>();
            using (var registryScanner = _registryScannerFactory())
            {
                registryErrors.AddRange(registryScanner.Scan(settings, rulesEngine.GetActiveRegistryRules(), tokenSource.Token).Result);
            }

            // The launch-parameter values are discarded, and the tally below starts from zero.
            JunkFileSize = 0;
            Trackers = 0;
            RegistryIssues = registryErrors.Count;

            foreach (var item in errors)
            {
                // Ten tracking-related error types add their nFilesNumber to Trackers, and every
                // other type adds it to JunkFileSize, which ends as a file count rather than
                // bytes. For example, Cookies with 40 files and a cache item with 200 files give
                // Trackers 40 and JunkFileSize 200.
                if (item.ErrorType == ErrorTypes.BITS || item.ErrorType == ErrorTypes.DownloadHistory || item.ErrorType == ErrorTypes.GoogleAnalytics
                    || item.ErrorType == ErrorTypes.History || item.ErrorType == ErrorTypes.Cookies || item.ErrorType == ErrorTypes.URLHistory
                    || item.ErrorType == ErrorTypes.MostRecentlyUsed || item.ErrorType == ErrorTypes.MicrosoftEdgeTrackingData
                    || item.ErrorType == ErrorTypes.ChromeTrackingData || item.ErrorType == ErrorTypes.FirefoxTrackingData)
                {
                    this.Trackers += (int)item.nFilesNumber;
                }
                else
                {
                    this.JunkFileSize += (ulong)item.nFilesNumber;
                }
            }

            // few issues: no popup; else its 30-second close starts once the window is shown (StartTimerCommand),
            // since the window is held until the user comes back
            if (((UInt64)this.JunkFileSize + (UInt64)this.RegistryIssues + (UInt64)this.Trackers + (UInt64)this.AvailableUpdates) <= 1000)
            {
                // For example, 600 junk files, 300 registry issues, 50 trackers and 30 updates sum
                // to 980, which requests shutdown; a sum of 1001 or more keeps the popup.
                Application.Current.Shutdown();
            }
            

            
        }
    }
}
