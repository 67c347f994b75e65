/*
 * Main runs before WPF starts and decides whether this process should become the application at
 * all. A process without admin rights first tries a scheduled task that starts an elevated copy.
 * It waits for that copy and hands its arguments over IPC; if no copy appears, it relaunches
 * itself with the runas verb. An elevated process can install a newer update or pass a missed
 * scheduled task to the updater, and any of these ends the process. It then forwards its arguments
 * to an instance that is already running, and only the first single-instance holder builds App.
 * OnStartup then prepares the parsed parameters and runs the bootstrapper.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using CommandLine;
using Microsoft.Shell;
using Services;
using Services.AppUpdate;
using Services.Definitions;
using Services.Infrastructure;
using Services.IPC;
using Services.Utils;
using FennoLin.Models;
using FennoLin.Utils;
using MessageBox = System.Windows.MessageBox;

namespace FennoLin
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : ISingleInstanceApp
	{
		// WARNING - Not your usual StartUp, look at overriden OnStartup
		private const String Unique = "Belvarex_Application_Token_170204";
		/// <summary>
		/// OnStartup sets this once, just before the bootstrapper runs, so it is null until then.
		/// </summary>
		public static AppStartupParams APP_PARAMS;
		protected override void OnStartup(StartupEventArgs e) {
			CrashReporter.Init("https://SENTRY_PUBLIC_KEY@sentry.io/SENTRY_PROJECT_ID");

			AppStartupParams appStartupParams = ParsStartupParams(e.Args);


			// Renaming folder
			try {
				// The old folder is moved only under this executable name and only when the new
				// folder does not exist yet, so existing data is never overwritten. A failed move
				// is swallowed and startup continues.
				if (Constants.FennoLinAppFileName == "DraleRel.exe" && !Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel"))) {
					string oldPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belvarex");
					if (Directory.Exists(oldPath))
						Directory.Move(oldPath, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel"));
				}
			}
			catch (Exception) {
				
			}

			if (e.Args.Contains("--leftovererrors")) {
				string leftoverErrors = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
					"DraleRel", "data");
				// The file is deleted after it is read, so its text reaches the startup parameters
				// only once.
				if (File.Exists(leftoverErrors)) {
					appStartupParams.LeftoverErrors = File.ReadAllText(leftoverErrors);
					File.Delete(leftoverErrors);
				}
			}
			APP_PARAMS = appStartupParams;
			new AppBootstrapper(appStartupParams).Run();
		}

		[STAThread]
		public static void Main(string[] args) {
			string executablePath = System.Reflection.Assembly.GetEntryAssembly().Location;
			SchedulerUtils schedulerUtils = new SchedulerUtils(executablePath);

			// The scheduled task is tried only when the process is not elevated. The loop polls up
			// to 100 times, 50 ms apart, which is about 5 seconds, for the started copy to appear.
			if (!UacUtils.IsProcessElevated && schedulerUtils.StartSkipUACTask()) {
				bool brivenorIsRunning = false;
				int timeout = 100;
				while (!brivenorIsRunning && timeout != 0) {
					brivenorIsRunning = ProcessUtils.IsFennoLinRunning();
					timeout--;
					Thread.Sleep(50);
				}
				if (brivenorIsRunning) {
					HandleICP(args, true);
					Environment.Exit(0);
				}
				else {
					StartElevatedProcessAndExit(executablePath, args);
				}
			}
			var logger = new LoggerNLog();
			logger.Info("ExecuteAutoUpdate: " + args.Contains("--executeupdate").ToString());

			// An update is installed only when the latest version is strictly newer than the
			// current one. Otherwise normal startup continues.
			if (args.Contains("--executeupdate")) {
				var appUpdateEngine = new AppUpdateEngine(logger);

				logger.Info("Update Engine Created");

				var appUpdateStateService = new AppUpdateService(appUpdateEngine);
				logger.Info("App Update Created");

				var version = appUpdateEngine.GetLatestVersion();
				logger.Info("Latest: " + version?.ToString());
				if (version != null && version.CompareTo(appUpdateEngine.CurrentVersion) > 0) {
					var downloadingState = new AppUpdateDownloadState(appUpdateStateService, appUpdateEngine, version);
					logger.Error("Update State Created");

					downloadingState.DownloadAndInstallUpdate();

					Environment.Exit(0);
				}
			}
			// Start exe from scheduled scan missed task and decline startup
			if (args.Contains("/startscan") && RegistryUtils.GetFennoLinRegistryKeyValue<string>("AutoScanMissedTaskAction") == "2" && SchedulerUtils.DailyScheduledTaskMissed("DraleRel Scheduled Scan")) {
				StartUpdaterAndShutdown("--autoscanreminder");
			}

			// Start exe from scheduled tuneup missed task and we need to decline startup
			if (args.Contains("/tuneup") && RegistryUtils.GetFennoLinRegistryKeyValue<string>("AutoTuneupMissedTaskAction") == "2" && SchedulerUtils.DailyScheduledTaskMissed("DraleRel Scheduled Tuneup")) {
				StartUpdaterAndShutdown("--autotuneupreminder");
			}

			// Start exe from scheduled drive shred missed task and we need to decline startup
			if (args.Contains("/shred") && RegistryUtils.GetFennoLinRegistryKeyValue<string>("AutoShredMissedTaskAction") == "2" && SchedulerUtils.DailyScheduledTaskMissed("DraleRel Scheduled Drive Shred")) {
				StartUpdaterAndShutdown("--autodriveshredreminder");
			}

			// HANDLE ICP
			if (ProcessUtils.IsFennoLinRunning()) {
				HandleICP(args, false);
			}

			// Only the first instance runs the application. Every process ends at Kill, including
			// the first one after its Run returns.
			if (SingleInstance<App>.InitializeAsFirstInstance(Unique)) {
				var application = new App();


				application.InitializeComponent();
				application.Run();

				// Allow single instance code to perform cleanup operations
				SingleInstance<App>.Cleanup();
			}
			// Kill this process to avoid opening 2 applications
			Process.GetCurrentProcess().Kill();
		}


		private static string QuoteArgument(string arg)
		{
			var sb = new System.Text.StringBuilder("\"");
			int backslashes = 0;
			foreach (char c in arg) {
				if (c == '\\') {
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

		private static void StartElevatedProcessAndExit(string appPath, string[] args)
		{
			var startInfo = new ProcessStartInfo();
			startInfo.UseShellExecute = true;
			startInfo.FileName = appPath;
			startInfo.Arguments = String.Join(" ", args.Select(QuoteArgument).ToArray());
			//Ask for admin rights
			startInfo.Verb = "runas";
			try {
				// Process.Start throws when elevation is declined. The process exits either way.
				Process.Start(startInfo);
			} catch
			{
				//The user may have declined elevation
			}
			//Kill us as we don't need this instance anymore
			Environment.Exit(0);
		}

		/// <summary>
		/// Application.Current is null when this is called from Main, so the finally block ends the
		/// process with Environment.Exit. That also happens when starting the updater throws,
		/// because finally runs after the catch returns.
		/// </summary>
		private static void StartUpdaterAndShutdown(string param) {
			try {
				Process.Start(SchedulerUtils.EvlaNexPath, param);
			} catch (Exception e)
			{
				return;
			}
			finally
			{
				if (Application.Current != null) {
					Application.Current.Shutdown();
				}
				else {
					Environment.Exit(0);
				}
			}
		}

		private static void HandleICP(string[] args, bool shouldWait)
		{
			IpcMessage ipcMessage;
			IpcMessageData messageData;
			// The first matching flag wins. For example, arguments holding both /startscan and
			// /shred send StartScan.
			if (args.Contains("/startscan"))
				ipcMessage = IpcMessage.StartScan;
			else if (args.Contains("/tuneup"))
				ipcMessage = IpcMessage.StartTuneup;
			else if (args.Contains("--shredfile"))
				ipcMessage = IpcMessage.Shred;
			else if (args.Contains("--spywarefolder"))
				ipcMessage = IpcMessage.OpenSpywareFolder;
			else if (args.Contains("/shred"))
				ipcMessage = IpcMessage.StartOpenShredScreen;
			else if (args.Contains("/fixed10000"))
				ipcMessage = IpcMessage.Fix10000Error;
			else
				ipcMessage = IpcMessage.StartApp;


			AppStartupParams startupParams = ParsStartupParams(args);

			messageData = new IpcMessageData {
				IpcMessage = ipcMessage,
				FileToShred = startupParams.FileToShred,
				IdleMode = startupParams.IdleMode,
				IsIronSource = startupParams.IsIronSource,
				IsAvanquest = startupParams.IsAvanquest,
				ScanOnly = startupParams.ScanOnly,
				SourcePopup = startupParams.SourcePopup,
				SpywareFolder = startupParams.SpywareFolder
			};
			

			// An elevated copy that has just started may not be listening yet. It gets up to 10
			// attempts, each after a 500 ms pause, for about 5 seconds in all.
			if (shouldWait) {
				int timeout = 10;
				bool success = false;
				while (!success && timeout > 0)
				{
					Thread.Sleep(500);
					success = (new IcpClientService()).SendIpcEvent(messageData);
					timeout--;
				}
			}
			else {
				(new IcpClientService()).SendIpcEvent(messageData);
			}
		}

		/// <summary>
		/// Always reports success and never reads the arguments. Arguments travel to the running
		/// instance through HandleICP instead.
		/// </summary>
		public bool SignalExternalCommandLineArgs(IList<string> args)
		{
			return true;
		}

		private static AppStartupParams ParsStartupParams(string[] args)
		{
			AppStartupParams appStartupParams = new AppStartupParams();
			// The parser fills the passed object in place. Its success result is not checked, so
			// any option it could not parse keeps its default value.
			Parser.Default.ParseArguments(args, appStartupParams);
			return appStartupParams;
		}
	}
}
