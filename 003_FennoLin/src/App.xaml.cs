/*
 * Starts the desktop app through a chain of early exits. Main brings a low-priority launch back to
 * normal priority and starts a JIT profile. It then runs protection-helper modes, standalone alert
 * popups, service repair, the elevation decision and silent self-update, and each of these may end
 * the process. Any other launch either passes its command-line request to a running copy over IPC,
 * or takes the single-instance token and runs the WPF App. OnStartup then parses the arguments
 * into APP_PARAMS and hands them to AppBootstrapper. Static fields carry timing and priority notes
 * from Main to later steps, and EnsureTelemetryAndLanguage makes sure error reporting and
 * localization start exactly once.
 */
using CommandLine;
using Microsoft.Shell;
using System;
using System.Collections.Generic;
using System.Linq;
using FennoLin.Models;
using Services;
using Services.Admin;
using Services.Definitions;
using Services.IPC;
using Services.Infrastructure;
using Services.AppUpdate;
using Services.Startup;
using Services.Utils;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;

namespace FennoLin
{
    /// <summary>
    /// Interaction logic for App.xaml
    ///
    /// WPF apps can be single-instance if they call the calls Microsoft.Shell.SingleInstance.InitializeAsFirstInstance method.
    /// WPF applications require a specialized entry point in order to support single-instance, namely a Main method which
    /// constructs the application instance.
    /// We modify the Main method produced by the XAML compiler in order to add support for single-instance.
    /// The generated Main method is doing may WPF specific things before delegating to the Main implemented by the
    /// Application class (e.g. reading resources configured on the CLR host, if XAML is loose instead of baked
    /// into the main assembly).
    /// </summary>
    public partial class App : Application, ISingleInstanceApp
    {
        /// <summary>
        /// Token given to SingleInstance; every copy must pass the same value, or a second start
        /// could not find the first.
        /// </summary>
        private const string Unique = "DraleRel_Application_Token_170204";

        /// <summary>
        /// Set in OnStartup before the bootstrapper runs, so code run by the bootstrapper can read
        /// the parsed arguments and any leftover errors.
        /// </summary>
        public static AppStartupParams APP_PARAMS;

        /// <summary>
        /// HRESULT compared against each COMException in an exception's inner chain.
        /// </summary>
        private const int DWM_E_COMPOSITIONDISABLED = unchecked((int)0x80263001);

        /// <summary>
        /// Filled by RestoreNormalPriority at the very top of Main and written to StartupTiming
        /// later in RunMain; null means there is nothing to report.
        /// </summary>
        internal static string PriorityNote;

        /// <summary>
        /// Plain DateTime values, so Main records the time without touching StartupTiming;
        /// ProtectionHelper writes them out afterwards with MarkAt.
        /// </summary>
        private static System.DateTime MainEnteredUtc;
        private static System.DateTime JitProfileStartedUtc;

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool SetProcessInformation(IntPtr process, int infoClass,
            ref int info, int size);

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

        /// <summary>
        /// Walks the exception and all its InnerExceptions. For example, a wrapper exception around
        /// a COMException with this HRESULT returns true, while the same HRESULT on another
        /// exception type does not.
        /// </summary>
        public static bool IsDwmCompositionDisabledError(System.Exception ex)
        {
            for (var inner = ex; inner != null; inner = inner.InnerException)
            {
                if (inner is System.Runtime.InteropServices.COMException &&
                   inner.HResult == DWM_E_COMPOSITIONDISABLED)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Marks only DWM-composition errors as handled, so the dispatcher keeps running; every
        /// other exception stays unhandled as before.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            if (IsDwmCompositionDisabledError(e.Exception))
            {
                e.Handled = true;
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Hooked first so that errors raised by the later startup steps are covered.
            DispatcherUnhandledException += this.OnDispatcherUnhandledException;

            Utils.ExitLog.InstallAppHooks(this);
            Services.Infrastructure.CrashReporter.Init("<SENTRY_DSN>");
            // Runs only on the normal Exit event, so StartupGuard sees a clean exit only when WPF
            // shuts down in order.
            Exit += (s, a) => { Services.Startup.StartupGuard.MarkCleanExit(); };

            Utils.StartupSafety.CheckDataFiles();

            // Localization is initialized here as well; a failure is only traced and startup
            // continues in the default language.
            InitLanguage();

            //reading command arguments
            string[] args = e.Args;
            // Fills AppStartupParams in place; arguments that fail to parse leave its defaults.
            AppStartupParams param = ParsStartupParams(args);

            // Reads the leftover-error file into the parameters and then deletes it, so the same
            // errors are reported only once.
            if (args.Contains("--leftovererrors"))
            {
                string errorPathF = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel", "data");
                if (File.Exists(errorPathF))
                {
                    param.LeftoverErrors = File.ReadAllText(errorPathF);
                    File.Delete(errorPathF);
                }
            }

            APP_PARAMS = param;

            //initialize app
            var bootstrapper = new AppBootstrapper(param);
            // The stage is recorded before Run, so a crash inside the bootstrapper is tied to this
            // stage.
            Services.Startup.StartupGuard.Stage("bootstrapper");
            bootstrapper.Run();
        }

        /// <summary>
        /// Acts only on a plain launch with no arguments, and only when the process starts at
        /// BelowNormal or Idle priority. It raises both CPU and memory priority to normal and
        /// returns a note for the timing log. For example, an Idle start returns "priority was
        /// Idle: set to normal (CPU, memory)". Launches with arguments, such as helpers and alerts,
        /// keep their inherited priority and get null.
        /// </summary>
        internal static string RestoreNormalPriority(string[] args)
        {
            try
            {
                if (args != null && args.Length != 0)
                {
                    return null;
                }
                // The using block releases the Process handle once the priority work is done.
                using (var proc = Process.GetCurrentProcess())
                {
                    var cls = proc.PriorityClass;
                    if (cls != ProcessPriorityClass.BelowNormal && cls != ProcessPriorityClass.Idle)
                        return null;
                    proc.PriorityClass = ProcessPriorityClass.Normal;
                    int memPrio = 5; // MEMORY_PRIORITY_NORMAL
                    SetProcessInformation(proc.Handle, 0 /* MemoryPriority */, ref memPrio, sizeof(int));
                    return "priority was " + cls + ": set to normal (CPU, memory)";
                }
            }
            catch (Exception ex)
            {
                // Any failure turns into a note instead of stopping startup.
                return "priority: " + ex.Message;
            }
        }

        /// <summary>
        /// WPF needs the main thread to be STA.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            MainEnteredUtc = System.DateTime.UtcNow;
            PriorityNote = RestoreNormalPriority(args);
            // Before anything below creates the data folder; any error (a missing Services.dll
            // too) is swallowed so startup goes on.
            try { MoveLegacyDataFolder(); } catch (Exception) { }

            // Profile-guided background JIT reuses the methods recorded on earlier runs to speed
            // up this start; if the folder or profile cannot be set up, startup simply goes on
            // without it.
            try
            {
                string profileDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel");
                Directory.CreateDirectory(profileDir);
                System.Runtime.ProfileOptimization.SetProfileRoot(profileDir);
                System.Runtime.ProfileOptimization.StartProfile("startup.jitprofile");
            }
            catch (Exception) { }
            JitProfileStartedUtc = System.DateTime.UtcNow;

            try
            {
                // True means this launch was a helper run and an exit with its code has already
                // been requested.
                if (ProtectionHelper(args)) return;

                RunMain(args);
            }
            catch (System.Exception ex)
            {
                // StartupFailureMessage can itself throw when the Services assembly cannot load.
                // The fallback then checks the exception type directly, so missing, blocked or
                // bad-image files still get a readable message.
                string friendly = null;
                try { friendly = StartupFailureMessage(ex); }
                catch (System.Exception)
                {
                    if (ex is System.IO.FileNotFoundException || ex is System.IO.FileLoadException || ex is System.BadImageFormatException)
                        friendly = "DraleRel couldn't start because one of its files is missing, damaged or blocked.\n\n" +
                            "This usually happens when an antivirus program quarantines a DraleRel file by mistake. " +
                            "Restore it from your antivirus quarantine, or reinstall DraleRel from dralerel.example.\n\n" +
                            "Details: " + ex.Message;
                }
                // Null means this is not a recognized startup failure, or a window was already
                // shown; rethrowing keeps the original stack.
                if (friendly == null)
                {
                    throw;
                }
                // A native message box needs no WPF Application or dispatcher, so it works even
                // when startup failed before either existed; the process then exits with code 1.
                try { MessageBoxW(System.IntPtr.Zero, friendly, "DraleRel", 0x10 /* Error */ | 0x40000 /* TopMost */); } catch (System.Exception) { }
                System.Environment.Exit(1);
            }
        }

        /// <summary>
        /// NoInlining keeps the calls into Services out of Main's own body. An assembly-load
        /// failure therefore happens when this method is compiled, inside Main's try block, where
        /// the friendly error message can catch it.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool ProtectionHelper(string[] args)
        {
            StartupTiming.MarkAt("pre-main: Main entered", MainEnteredUtc);
            StartupTiming.MarkAt("pre-main: JIT profile started", JitProfileStartedUtc);

            StartupTiming.Mark("pre-main: Services.dll loaded");

            int helperCode;
            // RunHelper handles helper invocations; when it reports one, the process exits with
            // the helper's code and normal startup never runs.
            if (ProtectionChanges.RunHelper(args, out helperCode))
            {
                System.Environment.Exit(helperCode);
                return true;
            }

            // These flags are set only for normal app runs, after the helper check has ruled out a
            // helper invocation.
            ProtectionChanges.AppMayAsk = true;

            Services.Admin.StartupHold.Begin();

            Services.Blocker.BlockerStore.AllowNeedsAdmin = true;
            // Wraps NLog and swallows its exceptions, so a logging failure cannot break a
            // protection change.
            ProtectionChanges.Log = s => { try { new Services.Infrastructure.LoggerNLog().Info(s); } catch (System.Exception) { } };
            return false;
        }

        /// <summary>
        /// Moves a legacy data folder to %LOCALAPPDATA%\DraleRel only when the exe has the expected
        /// name and that folder does not exist yet. NoInlining, as ProtectionHelper, keeps Services
        /// out of Main's own body.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void MoveLegacyDataFolder()
        {
            if (Constants.FennoLinAppFileName == "DraleRel.exe")
                LegacyNames.MoveToCurrent(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel");
        }

        private static void InitLanguage()
        {
            try
            {
                // Reads the language choice from the registry; initialization messages and errors
                // go only to Trace.
                Services.Localization.Loc.Init(new Services.Localization.RegistryLanguageSetting(), s => System.Diagnostics.Trace.WriteLine(s));
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[Loc] init: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null once a window has been shown, so later crashes are rethrown instead of
        /// being covered by the missing-file message box.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string StartupFailureMessage(System.Exception ex)
        {
            if (Services.Startup.StartupGuard.WindowWasShown)
                return null;
            return Services.Startup.StartupRules.MissingFileMessage(ex);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RunMain(string[] args)
        {
            try
            {
                int wt, cp;
                // Raises the minimum worker threads to 32 when the value is lower and keeps the IO
                // completion count. Early bursts of pool work then avoid the thread pool's slow
                // thread injection.
                System.Threading.ThreadPool.GetMinThreads(out wt, out cp);
                if (wt < 32)
                    System.Threading.ThreadPool.SetMinThreads(32, cp);
            }
            catch (System.Exception) { }

            if (PriorityNote != null)
            {
                try { Services.Startup.StartupTiming.Mark(PriorityNote); }
                catch (System.Exception) { }
            }

            Services.Startup.StartupTiming.Mark("pre-main: protection setup done");

            // The initDone flag lets EnsureTelemetryAndLanguage be called from several paths below
            // while it runs only once.
            bool initDone = false;
            System.Action EnsureTelemetryAndLanguage = () =>
            {
                if (initDone) return;
                initDone = true;
                Services.Utils.Telemetry.Init("<SENTRY_DSN>");
                Services.Startup.StartupTiming.Mark("pre-main: error reporting ready");
                InitLanguage();
                Services.Startup.StartupTiming.Mark("pre-main: language ready");
            };

            bool deferPrep = false;
            try
            {
                // Defers setup only for a plain, unelevated, argument-free start with elevated
                // start turned on and admin split off. Such a process is likely to hand over to an
                // elevated copy, so setup waits for the paths that keep running.
                deferPrep = !Services.Utils.ElevatedStart.AdminSplit
                    && (args == null || args.Length == 0)
                    && !Services.Utils.UacUtils.IsProcessElevated
                    && Services.Utils.ElevatedStart.IsOn;
            }
            catch (System.Exception) { }
            if (!deferPrep) EnsureTelemetryAndLanguage();

            // Standalone popup modes each run their own short-lived Application and return before
            // any elevation or single-instance logic.
            if (FennoLin.Views.NewUi.ProFeatureAlerts.TryRun(args))
                return;

            int blockerArg = System.Array.IndexOf(args, "--blockeralert");
            // The flag needs a following value; when the flag is the last argument, the launch
            // falls through to normal startup.
            if (blockerArg >= 0 && blockerArg + 1 < args.Length)
            {
                Views.NewUi.BlockerAlertWindow.RunStandalone(args[blockerArg + 1]);
                return;
            }

            // Expects --askupload followed by an id and an optional extra value that defaults to
            // empty. When uploads are disabled, it returns at once and shows no UI.
            int askUploadArg = System.Array.IndexOf(args, "--askupload");
            if (askUploadArg >= 0 && askUploadArg + 1 < args.Length)
            {
                if (!Services.FileSubmission.FileSubmissionService.FileUploadsEnabled)
                    return;

                string id = args[askUploadArg + 1];
                string bg = askUploadArg + 2 < args.Length ? args[askUploadArg + 2] : "";
                // OnMainWindowClose makes closing the popup end Run and so the process.
                var askApp = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
                var askPopup = new Views.NewUi.AlertPopupWindow(Views.NewUi.AlertContent.AskUpload(bg));
                // Returns null when the choice is not an upload answer. Otherwise it saves the
                // answer for the id and shows the Failed text (3000) if the save failed,
                // NotSending (2500) for "never", or Sending (2500) for any other answer.
                askPopup.Act = c =>
                {
                    string answer = Views.NewUi.AlertContent.AskUploadChoice(c);
                    if (answer == null) return null;
                    bool saved = Services.FileSubmission.SubmissionConsent.WriteAnswer(id, answer, null);
                    if (!saved) return new Views.NewUi.PopupOutcome(Services.Localization.Loc.T("Alerts.AskUpload.Failed"), 3000);
                    return new Views.NewUi.PopupOutcome(Services.Localization.Loc.T(answer == "never" ? "Alerts.AskUpload.NotSending" : "Alerts.AskUpload.Sending"), 2500);
                };
                askApp.Run(askPopup);
                return;
            }

            int shieldI = System.Array.IndexOf(args, "--shieldalert");
            if (shieldI >= 0 && shieldI + 1 < args.Length)
            {
                string shieldFile = args[shieldI + 1];
                var shieldApp = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
                // AlertOnly selects the Watch variants of the heading, body and flag texts;
                // otherwise the normal ones are used.
                var rec = new Views.NewUi.AlertContent
                {
                    Brand = Services.Localization.Loc.T("Legacy.ShieldAlert.Brand"),
                    Heading = Services.Localization.Loc.T(Services.Ransomware.RansomwareShield.AlertOnly ? "Legacy.ShieldAlert.HeadingWatch" : "Legacy.ShieldAlert.Heading"),
                    Body = Services.Localization.Loc.T(Services.Ransomware.RansomwareShield.AlertOnly ? "Legacy.ShieldAlert.BodyWatch" : "Legacy.ShieldAlert.Body"),
                    ItemName = System.IO.Path.GetFileName(shieldFile),
                    ItemDetail = shieldFile,
                    Flags = { Services.Localization.Loc.T(Services.Ransomware.RansomwareShield.AlertOnly ? "Legacy.ShieldAlert.FlagWatch" : "Legacy.ShieldAlert.Flag") },
                    Primary = "OK", Secondary = Services.Localization.Loc.T("Legacy.ShieldAlert.Open"), PrimaryIsRed = false
                };
                var sp = new Views.NewUi.AlertPopupWindow(rec);
                sp.Act = c =>
                {
                    // Only choice 2, the Open button, does anything; it relaunches this exe with
                    // "--screen ransomware", and the using block only releases the returned
                    // Process handle.
                    if (c != 2) return null;
                    try
                    {
                        using (Process.Start(System.Reflection.Assembly.GetEntryAssembly().Location, "--screen ransomware")) { }
                        return new Views.NewUi.PopupOutcome(Services.Blocker.PopupResultText.OpeningDraleRel, 2000);
                    }
                    catch (System.Exception)
                    {
                        return new Views.NewUi.PopupOutcome(Services.Blocker.PopupResultText.OpenFailed, 3000);
                    }
                };
                shieldApp.Run(sp);
                return;
            }

            // Runs before the service-repair, elevation and single-instance steps.
            FennoLin.Utils.StartupSafety.WaitForRestartedParent(args);

            if (args.Contains("--repairservice"))
            {
                string repairDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
                // Exits with the repair result cast to int; the elevation check is passed in as a
                // delegate, so the repairer asks for it when needed.
                System.Environment.Exit((int)new Services.Admin.ServiceRepairer(new Services.Admin.ServiceControl(), repairDir, () => Services.Utils.UacUtils.IsProcessElevated).Repair());
            }

            string exePath = System.Reflection.Assembly.GetEntryAssembly().Location;

            //process with skip uac task
            var schedulerUtils = new SchedulerUtils(exePath);

            // Stays Continue when already elevated or when admin split is on. If Decide throws, it
            // falls back to LaunchAdminTask.
            ElevatedStart.Action elevationAction = ElevatedStart.Action.Continue;
            if (!Services.Utils.UacUtils.IsProcessElevated)
            {
                try
                {
                    elevationAction = ElevatedStart.AdminSplit ? ElevatedStart.Action.Continue : ElevatedStart.Decide(false, ElevatedStart.IsOn, ElevatedStart.StartedByTaskScheduler(), args);
                }
                catch (System.Exception)
                {
                    elevationAction = ElevatedStart.Action.LaunchAdminTask;
                }
            }

            // Asks for UAC only when no other copy is running. If the prompt is declined, the
            // process goes on unelevated.
            if (elevationAction == ElevatedStart.Action.Warn && !FennoLin.Utils.ProcessUtils.IsFennoLinRunning())
            {
                AskWindowsOrContinue(exePath, args);
            }

            if (elevationAction == ElevatedStart.Action.LaunchAdminTask)
            {
                // Starts the elevated scheduled task. It then polls up to 100 times, 50 ms apart,
                // for a running copy (about 5 s). When one appears, the request is passed to it
                // over IPC with waiting and this process exits. Otherwise the UAC-prompt relaunch
                // is used.
                bool exprActive = schedulerUtils.StartSkipUACTask();
                if (exprActive)
                {
                    bool isRunning = false;
                    int iterations = 100; //5s
                    while (!isRunning && iterations != 0)
                    {
                        isRunning = FennoLin.Utils.ProcessUtils.IsFennoLinRunning();
                        iterations--;
                        System.Threading.Thread.Sleep(50);
                    }

                    if (isRunning)
                    {
                        HandleICP(args, shouldWait: true);
                        System.Environment.Exit(0);
                    }
                    else
                    {
                        //If the task was active but DraleRel didnt start for some reason
                        //start the elevated process with the UAC prompt
                        StartElevatedProcessAndExit(exePath, args);
                    }
                }
                else //Scheduler could not be used
                {
                    // With no usable task, the UAC prompt is shown only when no copy is running;
                    // setup runs first because it may have been deferred above.
                    if (!FennoLin.Utils.ProcessUtils.IsFennoLinRunning())
                    {
                        EnsureTelemetryAndLanguage();
                        AskWindowsOrContinue(exePath, args);
                    }
                }
            }

            // Makes sure every path that continues from here has error reporting and localization
            // ready.
            EnsureTelemetryAndLanguage();

            // The task-scheduler check is run and logged only when it is relevant: action
            // Continue, not elevated and admin split off; otherwise "-" is logged.
            try { new Services.Infrastructure.LoggerNLog().Error("[Start] elevation: action=" + elevationAction + ", elevated=" + Services.Utils.UacUtils.IsProcessElevated + ", by task scheduler=" + (elevationAction == ElevatedStart.Action.Continue && !Services.Utils.UacUtils.IsProcessElevated && !ElevatedStart.AdminSplit ? ElevatedStart.StartedByTaskScheduler().ToString() : "-")); } catch (System.Exception) { }

            Services.Startup.StartupTiming.Mark("pre-main: elevation decided, log written");

            //check for new app update
            var logger = new LoggerNLog();
            logger.Info("ExecuteAutoUpdate: " + args.Contains("--executeupdate"));
            // Silent update mode: the license is read before the first update request. The process
            // exits with 0 only when the engine decides the installed version is not the latest;
            // otherwise this launch goes on as a normal start.
            if (args.Contains("--executeupdate"))
            {
                Services.AppUpdate.UpdateDecision.Log(logger, "ExecuteAutoUpdate: silent update check");
                Services.AppUpdate.UpdateSecurity.ReadLicenseBeforeFirstRequest(logger);
                var updateEngine = new AppUpdateEngine(logger);
                logger.Info("Update Engine Created");
                var updateService = new AppUpdateService(updateEngine);
                logger.Info("App Update Created");

                var latestVersion = updateEngine.GetLatestVersion();
                Services.AppUpdate.UpdateDecision.Log(logger, "ExecuteAutoUpdate: latest " + latestVersion);
                if (updateEngine.Decide(latestVersion, true) != Services.AppUpdate.UpdateAction.AlreadyLatest)
                {
                    var state = new Services.AppUpdate.AppUpdateDownloadState(updateService, updateEngine, latestVersion);
                    logger.Error("Update State Created");

                    //download and shutdown
                    state.DownloadAndInstallUpdate();
                    System.Environment.Exit(0);
                }
            }

            bool icpDelivered = false;
            // When a copy is already running, the request is sent once without waiting; whether it
            // arrived decides how a failed single-instance claim is handled.
            if (FennoLin.Utils.ProcessUtils.IsFennoLinRunning())
            {
                icpDelivered = HandleICP(args, shouldWait: false);
                try { logger.Error("[Start] second start: screen=" + (Services.IPC.StartScreen.ForArgs(args) ?? "(none)") + ", handed to the running DraleRel: " + icpDelivered); } catch (System.Exception) { }
            }

            Services.Startup.StartupTiming.Mark("pre-main: single-instance check");
            // If the token is taken, StartupSafety.Handle can try again for 5000 once the owner
            // exits.
            bool isFirstInstance = SingleInstance<App>.InitializeAsFirstInstance(Unique);
            if (!isFirstInstance)
            {
                isFirstInstance = FennoLin.Utils.StartupSafety.Handle(icpDelivered,
                    () => SingleInstance<App>.TryAcquireAfterOwnerExit(5000));
            }

            // For the first instance: exit hooks and tracking are installed, Run blocks until WPF
            // shuts down, and then the single-instance token is released.
            if (isFirstInstance)
            {
                FennoLin.Utils.ExitLog.InstallProcessHooks(args);
                FennoLin.Utils.StartupSafety.BeginStartupTracking();
                App app = new App();
                app.InitializeComponent();
                app.Run();
                FennoLin.Utils.ExitLog.RunReturned();

                SingleInstance<App>.Cleanup();
            }
            else
            {
                try { System.Environment.Exit(0); } catch (System.Exception) { }
            }

            //Kill DraleRel process
            var currentProcess = System.Diagnostics.Process.GetCurrentProcess();
            // Ends the process right after Run returns, even if foreground threads are still
            // alive.
            currentProcess.Kill();
        }

        /// <summary>
        /// Relaunches the exe through the "runas" verb with each argument wrapped in quotes; for
        /// example, {"--screen","x"} becomes "\"--screen\" \"x\"". The process exits only if a
        /// process was started. A declined prompt throws, the exception is swallowed and the caller
        /// goes on unelevated.
        /// </summary>
        private static void AskWindowsOrContinue(string appPath, string[] args)
        {
            try
            {
                var info = new ProcessStartInfo { UseShellExecute = true, FileName = appPath, Verb = "runas", Arguments = string.Join(" ", args.Select(QuoteArgument).ToArray()) };
                if (Process.Start(info) != null)
                    System.Environment.Exit(0);
            }
            catch (System.ComponentModel.Win32Exception) { }
            catch (System.Exception) { }
        }

        private static string QuoteArgument(string arg)
        {
            var sb = new System.Text.StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            sb.Append('\\', backslashes * 2);
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// Just start elevated process
        /// </summary>
        private static void StartElevatedProcessAndExit(string appPath, string[] args)
        {
            // Unlike AskWindowsOrContinue, this exits with 0 whether or not the UAC prompt was
            // accepted.
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.UseShellExecute = true;
            startInfo.FileName = appPath;
            startInfo.Arguments = String.Join(" ", args.Select(QuoteArgument).ToArray());
            startInfo.Verb = "runas";
            try
            {
                Process.Start(startInfo);
            }
            catch
            {
                // ignored
            } //uac prompt

            Environment.Exit(0);
        }

        /// <summary>
        /// The finally block shuts down even if the updater failed to start. It uses WPF Shutdown
        /// when an Application exists and a process exit when none does.
        /// </summary>
        private static void StartUpdaterAndShutdown(string param)
        {
            try
            {
                System.Diagnostics.Process.Start(SchedulerUtils.EvlaNexPath, param);
            }
            catch (System.Exception)
            {
            }
            finally
            {
                Utils.ExitLog.Reason("start the updater (" + param + ") and close");
                if (Application.Current != null)
                {
                    Application.Current.Shutdown();
                }
                else
                {
                    System.Environment.Exit(0);
                }
            }
        }

        private static bool HandleICP(string[] args, bool shouldWait)
        {
            // The first matching flag in this order wins; for example, arguments with both
            // /startscan and /shred send ScanOptionClicked. With no match, ShowMainWindow is sent.
            var icpMessage = IpcMessage.Nothing;
            if (args.Contains("/startscan"))
            {
                icpMessage = IpcMessage.ScanOptionClicked;
            }
            else if (args.Contains("/tuneup"))
            {
                icpMessage = IpcMessage.TuneUpStartup;
            }
            else if (args.Contains("--shredfile"))
            {
                icpMessage = IpcMessage.ShredFile;
            }
            else if (args.Contains("--spywarefolder"))
            {
                icpMessage = IpcMessage.ScanFolder;
            }
            else if (args.Contains("/shred"))
            {
                icpMessage = IpcMessage.ShredderClicked;
            }
            else if (StartScreen.ForArgs(args) != null)
            {
                icpMessage = IpcMessage.ShowScreen;
            }
            else
            {
                icpMessage = IpcMessage.ShowMainWindow;
            }

            var es = ParsStartupParams(args);

            // Screen is filled only for ShowScreen messages; all other fields come from reparsing
            // the same arguments.
            var messageData = new IpcMessageData()
            {
                IpcMessage = icpMessage,
                FileToShred = es.FileToShred,
                IdleMode = es.IdleMode,
                IsLorvoDor = es.IsLorvoDor,
                IsTelranix = es.IsTelranix,
                ScanOnly = es.ScanOnly,
                SourcePopup = es.SourcePopup,
                SpywareFolder = es.SpywareFolder,
                Screen = icpMessage == IpcMessage.ShowScreen ? StartScreen.ForArgs(args) : null,
                UninstallPath = es.UninstallFilePath,
                ServiceName = es.ServiceName
            };
            if (shouldWait)
            {
                // Sleeps 500 ms before each attempt: 10 attempts (about 5 s) for ShowMainWindow
                // and 180 (about 90 s) for other requests, giving a newly started elevated copy
                // time to open its IPC endpoint.
                int iterations = icpMessage == IpcMessage.ShowMainWindow ? 10 : 180; //90s

                bool sendingResult = false;
                while (!sendingResult && iterations != 0)
                {
                    System.Threading.Thread.Sleep(500);
                    sendingResult = new IcpClientService().SendIpcEvent(messageData);
                    iterations--;
                }
                return sendingResult;
            }
            else
            {
                try
                {
                    // Without waiting there is a single attempt, and any exception counts as not
                    // delivered.
                    return new IcpClientService().SendIpcEvent(messageData);
                }
                catch (System.Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Single-instance callback; it accepts without reading the arguments, because requests in
        /// this code travel through HandleICP over IPC.
        /// </summary>
        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            return true;
        }

        private static AppStartupParams ParsStartupParams(string[] args)
        {
            // Parser.Default fills the object in place and its return value is ignored, so invalid
            // or unknown arguments leave the defaults.
            var paramResolved = new AppStartupParams();
            Parser.Default.ParseArguments(args, paramResolved);
            return paramResolved;
        }
    }
}
