/*
 * Builds the Autofac container for this popup helper, runs its Prism startup, and drives the idle
 * auto-update path. ConfigureEarlyServiceLocator runs before the bootstrapper so that services can
 * be resolved through ServiceLocator.Current. The bootstrapper then registers the same app
 * services again, in its own container, through ConfigureContainerBuilder. CreateShell resolves
 * the window type chosen at startup. InitializeShell decides whether and when that window appears,
 * and records the outcome with PopupTracker and PopupPolicy. RunAutoUpdate uses only the early
 * locator: it updates the threat database, checks the license and settings, waits for the main
 * application to go idle, and then launches it to do the app update.
 */
using Autofac;
using Microsoft.Practices.ServiceLocation;
using Prism.Autofac;
using Prism.Events;
using Services;
using Services.Definitions;
using Services.Infrastructure;
using Services.Interfaces;
using Services.Interfaces.SoftwareUpdater;
using Services.IPC;
using Services.Updater;
using Services.SoftwareUpdater;
using Services.Utils;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using EvlaNex.Utils;
using SchedulerUtils = Services.SchedulerUtils;
using SubscriptionUtils = Services.SubscriptionUtils;

namespace EvlaNex
{
    /// <summary>
    /// Both containers are filled by the same RegisterAppServices method. Because each container
    /// holds its own SingleInstance registrations, the early locator and the Prism container hold
    /// separate instances of each service.
    /// </summary>
    class Bootstrapper : AutofacBootstrapper
    {
        /// <summary>
        /// The window type resolved in CreateShell. It is cast to DependencyObject, so it must
        /// derive from that type.
        /// </summary>
        private readonly Type _shellType;
        /// <summary>
        /// Startup flags, read by RegisterAppServices for the free-scan property and by
        /// InitializeShell for the win-back marker. RegisterAppServices reads its properties
        /// directly, so it must be non-null by the time the container is configured.
        /// </summary>
        private readonly Models.AppStartupParams _appStartupParams;

        public Bootstrapper(
            Type shellType,
            Models.AppStartupParams appStartupParams)
        {
            _shellType = shellType;
            _appStartupParams = appStartupParams;
        }

        protected override DependencyObject CreateShell()
        {
            // The shell is resolved through the container so that its constructor dependencies,
            // such as the IEventAggregator the popup views take, are injected.
            var window = (DependencyObject)Container.Resolve(_shellType);
            if (window is FrameworkElement uiElement)
            {
                // Right-to-left layout is optional here. Any exception while applying it is
                // ignored, so the shell is still returned.
                try { Services.Localization.Rtl.Apply(uiElement); } catch (Exception) { }
            }
            // Only Window shells have their height fitted. Any other DependencyObject is returned
            // unchanged.
            if (window is Window shellWindow)
                PopupLayout.FitHeight(shellWindow);
            return window;
        }

        protected override void InitializeShell()
        {
            // The popup is read back as the application's main window, so the shell created in
            // CreateShell is expected to be that window.
            var popupWindow = Application.Current.MainWindow;
            // Every close of the popup is reported to PopupTracker, whichever path leads to it.
            popupWindow.Closed += (s, e) =>
            {
                PopupTracker.Closed();
            };

            NoActivateWindow.Apply(popupWindow);

            // issues popups are held back until the user returns, for at most 24 hours
            var popupType = PopupTracker.CurrentPopupType;
            // Issues popups skip the immediate Show below. They return early, and the callbacks
            // passed to ShowWhenUserReturns either show the window or shut the application down.
            if (popupType != null && IssuesPopupGate.IsIssuesPopup(popupType))
            {
                BackgroundWork.StopSupervising();
                BackgroundWork.LeaveBackgroundMode();
                IssuesPopupGate.ShowWhenUserReturns(
                    popupWindow,
                    // Decides whether the popup may be shown.
                    () =>
                    {
                        // A window that reports nothing found is never shown. The suppression is
                        // recorded, the app shuts down, and the gate receives false.
                        if (IssuesPopupGate.FoundNothing(popupWindow))
                        {
                            PopupTracker.Suppressed("background scan found nothing");
                            Application.Current.Shutdown();
                            return false;
                        }

                        string reason;
                        // PopupPolicy decides last. When it refuses, the out reason it gives is
                        // the text PopupTracker records.
                        if (PopupPolicy.MayShow(popupType, out reason))
                            return true;

                        PopupTracker.Suppressed(reason);
                        Application.Current.Shutdown();
                        return false;
                    },
                    // Shown.
                    () =>
                    {
                        // A popup that is shown is recorded in both the tracker and the policy, as
                        // on the non-issues path below.
                        PopupTracker.Displayed();
                        PopupPolicy.RecordShown(popupType);
                    },
                    // The user never came back.
                    () =>
                    {
                        // The timeout callback only records the suppression and exits. The window
                        // is never shown on this path.
                        PopupTracker.Suppressed("user didn't come back within 24 hours");
                        Application.Current.Shutdown();
                    },
                    TimeSpan.FromHours(24));
                return;
            }

            // A null popupType is never treated as a sale. For a sale, PrepareBehind runs before
            // Show and SendBehind after it, so the two calls bracket Show.
            bool isSalePopup = popupType != null && PopupPolicy.KindOf(popupType) == PopupPolicy.Kind.Sale;
            if (isSalePopup)
                OfferWindow.PrepareBehind(popupWindow);

            popupWindow.Show();

            if (isSalePopup)
                OfferWindow.SendBehind(popupWindow);

            // Displayed is recorded for every non-issues popup, but RecordShown only runs when a
            // popup type is known.
            PopupTracker.Displayed();
            if (popupType != null)
                PopupPolicy.RecordShown(popupType);

            // An offer is marked shown only when the popup type is an offer type and the view
            // model holds a current offer.
            if (OfferEngine.IsOfferPopupType(popupType)
                && ViewModels.OfferPopupViewModel.CurrentOffer != null)
                OfferEngine.MarkShown(ViewModels.OfferPopupViewModel.CurrentOffer,
                    AppCounting.LinkInstallId());

            // The null-conditional operator makes a null params object count as not a win-back.
            if (_appStartupParams?.WinBack == true)
                SubscriptionExpiry.MarkWinBackShown(null);
        }

        public override void Run(bool runWithDefaultConfiguration)
        {
            // Run only forwards to Prism. The container setup happens in the
            // ConfigureContainerBuilder override that the base run calls.
            base.Run(runWithDefaultConfiguration);
        }

        protected override void ConfigureContainerBuilder(ContainerBuilder builder)
        {
            // Prism's own registrations go in first. Autofac uses the last registration for a
            // service by default, so an app registration of the same service made afterwards takes
            // precedence.
            base.ConfigureContainerBuilder(builder);

            RegisterAppServices(builder, _appStartupParams);
        }

        private static void RegisterAppServices(
            ContainerBuilder builder,
            Models.AppStartupParams appStartupParams)
        {
            builder.RegisterType<LoggerNLog>().As<ILog>().SingleInstance();
            builder.RegisterType<UpdaterService>().As<Services.Interfaces.IUpdaterService>().SingleInstance();
            
            // IsFreeScan is injected as a property. It is true when either reminder flag is set;
            // for example, ShowFreeScanReminder false and ShowFreeScanResultsReminder true gives
            // true.
            builder.RegisterType<PopupSourceService>().As<IPopupSourceService>()
                    .WithProperty("IsFreeScan", appStartupParams.ShowFreeScanReminder || appStartupParams.ShowFreeScanResultsReminder)
                    .SingleInstance();

            builder.RegisterType<SoftwareUpdaterService>().As<ISoftwareUpdaterService>().SingleInstance();

            builder.RegisterType<EventAggregator>().As<IEventAggregator>().SingleInstance();

            // Module-level registrations are added last, after the shared services above.
            ModuleDefinition.ConfigureContainerBuilder(builder);
        }

        /// <summary>
        /// This action is called early in the application startup sequence (in <see cref="App.OnStartup"/>) to allow the resolution of services 
        /// before the bootstrapper is run. This makes it possible to resolve services required by classes that need to determine information 
        /// required by the bootstrapper itself, for example the shell type.
        /// 
        /// This action configures a service locator specific to the application. Once configured the remaining registrations
        /// take place in the bootstrapper.
        /// </summary>
        /// <param name="appStartupParams"></param>
        public static void ConfigureEarlyServiceLocator(Models.AppStartupParams appStartupParams)
        {
            var containerBuilder = new ContainerBuilder();

            // A missing params object is replaced with a default instance so that
            // RegisterAppServices can read its flags.
            var params2 = appStartupParams ?? new Models.AppStartupParams();

            RegisterAppServices(containerBuilder, params2);

            // The lambda below captures this variable while it is still null. The lambda only runs
            // on resolution, and by then Build has assigned the container.
            IContainer container = null;

            // enable a IContainer service to be resolved. This is required by the AutofacServiceLocatorAdapter (an implementation of the IServiceLocator
            // interface required by CAL). The service must be registered to be ExternallyOwned to avoid dispose issues.
            containerBuilder.Register(c => container).As<IContainer>().ExternallyOwned();

            container = containerBuilder.Build();

            // locator supplied to CAL. Although we do not use any of the CAL service locator services, prism has dependencies on CAL modules being loaded.
            ServiceLocator.SetLocatorProvider(() => new AutofacServiceLocatorAdapter(container));
        }

        public static void RunAutoUpdate()
        {
            // This resolves from the locator set up earlier, so a locator provider must already be
            // configured.
            var serviceLocator = ServiceLocator.Current;
            var updaterService = serviceLocator.GetInstance<Services.Interfaces.IUpdaterService>();
            // Both availability checks run before any update, so appUpdatesAvailable reflects the
            // state before the database update.
            var dbUpdatesAvailable = serviceLocator.GetInstance<IDatabaseUpdateService>().UpdatesAvailableSync();
            var appUpdatesAvailable = updaterService.NewAppVersionAvailable();

            // The database update runs regardless of license or auto-update settings. Those checks
            // only gate the application update below.
            if (dbUpdatesAvailable)
            {
                try
                {
                    updaterService.UpdateSpywareDatabase();
                }
                catch (Exception exception)
                {
                    // swallow the exception, as we want to continue here if possible
                }
            }

            if (!appUpdatesAvailable)
                return;

            // Registered users skip both checks and go straight to the update. Unregistered users
            // are stopped, with a suppression reason, if they may be paying users or if
            // auto-update is off.
            var utils = new SubscriptionUtils();
            if (utils.getRegistrationStatus("", false) != RegistrationResponseTypes.RegisteredPaid)
            {
                // free version
                if (utils.MayBePaidUser())
                {
                    PopupTracker.Suppressed("may be pro user");
                    return;
                }

                // is auto-update enabled?
                if (!Services.Utils.RegistryUtils.GetRegistrySettingValue("EnableAutoUpdate", false, false))
                {
                    PopupTracker.Suppressed("free auto-update off");
                    return;
                }
            }

            // If the daily scheduled task was missed, the 10-minute pause comes before the busy
            // check.
            if (SchedulerUtils.DailyScheduledTaskMissed("DraleRel Update"))
                // wait 10 mins
                Thread.Sleep(10 * 60 * 1000);

            // don't do the update if the main dralerel app is doing something serious
            WaitWhileDraleRelIsBusy();

            // The update runs in a separate process, and this method does not wait for it.
            StartUpdate();
        }

        /// <summary>
        /// Blocks the calling thread until the main application reports idle, at most 10 polls
        /// spaced 3 minutes apart. It returns at once if no other process of that name is running,
        /// and any exception ends the wait silently.
        /// </summary>
        private static void WaitWhileDraleRelIsBusy()
        {
            try
            {
                // is DraleRel running (but not *this* instance!)
                var isDraleRelRunning = Process.GetProcesses().Any(p => p.ProcessName == "DraleRel" && Process.GetCurrentProcess().Id != p.Id);
                if (!isDraleRelRunning)
                    return;

                // message icp
                var icp = new IcpClientService();

                var maxLoops = 10; // 10 loops x 3 mins = 30 mins
                var loopCount = 0;

                // Idle state is checked before each sleep, so an app that is already idle causes
                // no wait. After the tenth sleep the loop ends and the update goes ahead, idle or
                // not.
                while (!icp.GetIdleState() && loopCount < maxLoops)
                {
                    // wait for a bit
                    Thread.Sleep(3 * 60 * 1000); // 3 mins
                    loopCount++;
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Starts the main application executable from this program's folder with idle-update
        /// arguments. A failure to start is ignored.
        /// </summary>
        private static void StartUpdate()
        {
            var startInfo = new ProcessStartInfo(FileUtils.GetPathOfFileInSameDirectory(Constants.FennoLinAppFileName), "--idle --executeupdate");
            try
            {
                Process.Start(startInfo)?.Dispose();
            }
            catch (Exception e)
            {
            }
        }
    }
}
