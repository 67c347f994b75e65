/*
 * Runs as a Windows service whose worker thread wakes every 15 seconds to compare installed
 * applications and Windows services against the snapshots it keeps. OnStart records the installed
 * apps once. Each loop iteration then calls HandleNewServices, which may launch a companion
 * executable in the user's session listing services that have appeared. After that it diffs the
 * current app list against installedApps. For the first app found missing, the loop scans file and
 * registry leftovers and either deletes them or writes them to a Base64 file and launches the
 * companion executable. Per-user settings are read from the Users registry hive through
 * GetCurrentLoggedUserFennoLinRegistry and GetFennoLinSetting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Services;
using Services.Infrastructure;
using Services.Interfaces;
using Services.Model.Uninstaller;
using Services.Models;
using Services.Models.AdvancedTools.HardwareMonitor;
using Services.Reporsitories;
using Services.Reporsitories.Interfaces;
using Services.Uninstaller;
using Microsoft.Win32;
using SharpRaven.Data;
using Services.Utils;
using Services.Definitions;
using System.Management;

namespace SydeFen
{
  partial class FennoLinUninstaller : ServiceBase
  {
    /// <summary>
    /// Background polling loop created in OnStart and aborted in OnStop.
    /// </summary>
    private Thread worker;
    private UninstallerService uninstallerService;
    /// <summary>
    /// Passed both to UninstallerService and to FileErrorRepairUtils, so the service and the repair
    /// step share one repository instance.
    /// </summary>
    private ICleanHistroyRepository cleanHistroyRepository;
    /// <summary>
    /// Snapshot of apps known to be installed; the loop adds newly seen apps and removes an app
    /// once its uninstall has been handled.
    /// </summary>
    private List<InstalledAppModel> installedApps;
    /// <summary>
    /// Lowercase fragments matched by substring against lowercased app names; a missing app whose
    /// name contains any of them is not queued for leftover handling.
    /// </summary>
    private List<string> blackListAppNames = new List<string> { "chrome", "firefox", "opera", "edge", "thunderbird", "security update", "microsoft" };
    #region Service

    public FennoLinUninstaller()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Lets a debug host run the service logic outside the service control manager; OnStart ignores
    /// its arguments, so null is passed.
    /// </summary>
    public void DebugStart()
    {
      OnStart(null);
    }

    public void DebugStop()
    {
      OnStop();
    }

    protected override void OnStart(string[] args)
    {
      var bootstrapper = new Bootstrapper();
      bootstrapper.Run();
      CrashReporter.Init("https://<sentry-public-key>@sentry.io/<sentry-project-id>");
      try
      {
        // Setup failures here are only reported, and the worker thread below is still created and
        // started afterwards.
        cleanHistroyRepository = new CleanHistroyRepository(this.Logger);
        uninstallerService = new UninstallerService(cleanHistroyRepository);
        this.installedApps = uninstallerService.GetInstalledApps();
        // SetAppExiles is called for every app in the initial snapshot, in the same way the loop
        // does for each newly found app.
        installedApps.ForEach(a =>
        {
          uninstallerService.SetAppExiles(a);
        });

      }
      catch (Exception ex)
      {
        ex.Data.Add("Initializing Service", "");
        CrashReporter.ReportIgnoreSettings(ex, ErrorLevel.Error);
      }

      worker = new Thread(() =>
      {
        // Created once per worker thread and reused for every deletion the loop performs.
        var fileErrorRepairUtils = new FileErrorRepairUtils(new LoggerNLog(), null, cleanHistroyRepository);
        var subscriptionUtils = new SubscriptionUtils();

        while (true)
        {
          // The sleep comes before the work, so the first check happens 15 seconds after start.
          Thread.Sleep(15000);
          try
          {
            Logger.Debug("[SERVICE LOOP]");

            // When a new-service popup was launched, the loop waits a further 180000 ms (3
            // minutes) before checking apps.
            if (HandleNewServices())
            {
              Logger.Debug("[HandleNewServices] > Service Found. Waiting 3 minutes");
              Thread.Sleep(180000);
            }

            var currentAppList = uninstallerService.GetInstalledApps();

            foreach (var app in currentAppList)
            {
              // Newly appearing apps join the snapshot here, so they can later be detected as
              // uninstalled.
              if (!installedApps.Contains(app))
              {
                installedApps.Add(app);
                Logger.Debug("[Uninstall Monitor] > New Application Found > " + app.Name);
                uninstallerService.SetAppExiles(app);
                Logger.Debug("[Uninstall Monitor] > New Application Exes Set > " + app.Name);
              }
            }
            var uninstalledApps = new List<InstalledAppModel>();
            foreach (var i in installedApps)
            {
              // An app in the snapshot that is absent from the current list counts as uninstalled.
              // For example, "Mozilla Firefox" is lowercased to "mozilla firefox", matches
              // "firefox" and is skipped.
              if (!currentAppList.Contains(i))
              {
                bool isBlackListedApp = false;
                foreach (var blackListAppName in blackListAppNames)
                {
                  if (i.Name.ToLower().Contains(blackListAppName))
                  {
                    isBlackListedApp = true;
                  }
                }
                if (!isBlackListedApp)
                {
                  uninstalledApps.Add(i);
                  Logger.Debug("[Uninstall Monitor] > Application Found Uninstalled > " + i.Name);
                }
              }
            }
            // Only the first uninstalled app is handled in each iteration. The others stay in
            // installedApps, are still missing from the current list, and are picked up again on
            // later iterations.
            if (uninstalledApps.Count > 0)
            {
              Logger.Debug("[Uninstall Monitor] > Applications Uninstalled > " + string.Join(",", uninstalledApps));
              string fennoLinInstallPath = RegistryUtils.GetFennoLinInstallPath();

              if(!string.IsNullOrEmpty(fennoLinInstallPath))
              {
                // The leftover scans run only if every user's popup setting allows it and neither
                // the updater process nor the main app process is running.
                var shouldShowPopup = ShouldShowPopup();
                var isUpdaterRunning = isProcessActive(Constants.EvlaNexAppName);
                var isFennoLinRunning = isProcessActive(Constants.FennoLinAppName);

                Logger.Debug($"[Uninstall Monitor] > Show Rules > ShouldShow: {shouldShowPopup}; DraleRel Running: {isFennoLinRunning}; Updater Running: {isUpdaterRunning}");

                if (shouldShowPopup && !isUpdaterRunning && !isFennoLinRunning)
                {
                    var app = uninstalledApps.FirstOrDefault();

                    Logger.Debug("[Uninstall Monitor] > Start Leftovers Scan > Application: " + app.Name);
                    // File and registry leftovers are both scanned before the code branches, so
                    // both lists are available to either branch below.
                    var leftovers = uninstallerService.ScanUninstalledApp(
                        uninstalledApps.FirstOrDefault());
                    Logger.Debug($"[Uninstall Monitor] > Leftovers Scan Results > Leftovers: {leftovers.Count}");


                    Logger.Debug("[Uninstall Monitor] > Start Registry Leftovers Scan > Application: " + app.Name);
                    // The registry path starts with the Users subkey name, so the first segment is
                    // the hive subkey of the chosen user; it is null when no product key was
                    // found.
                    var currentLoggedUser = GetCurrentLoggedUserFennoLinRegistry()?.Split('\\')[0];
                    var registryLeftovers = uninstallerService.ScanAppRegistryLeftovers(app, currentLoggedUser,true, false);
                    Logger.Debug($"[Uninstall Monitor] > Registry Leftovers Scan Results > Leftovers: {registryLeftovers.Count}");

                    bool isTrial = subscriptionUtils.getRegistrationStatus() ==
                                       RegistrationResponseTypes.NotRegExpired;
                    string monitoringActionString = GetFennoLinSetting("MonitoringAction");
                    // Leftovers are deleted directly only when the registration status is
                    // NotRegExpired and the user's MonitoringAction setting is the string "1";
                    // otherwise they are handed to the popup.
                    if (isTrial && monitoringActionString == "1")
                    {
                      Logger.Debug("[Uninstall Monitor] > Start Deleting Leftovers");
                      foreach (FileFix fileFix in leftovers)
                      {
                        // A failure on one file is reported with the method name and file name,
                        // and the loop continues with the next leftover.
                        try
                        {
                          var fileErrorItem = new FileErrorItem()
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
                            ShouldFix = true,
                          };
                          fileErrorRepairUtils.genericDeleteFile(fileErrorItem, false, ShredType.Large);
                        }
                        catch (Exception ex)
                        {
                          ex.Data.Add("METHOD", "UninstallApps");
                          ex.Data.Add("FILE", fileFix.FileName);
                          CrashReporter.Report(ex, ErrorLevel.Error);
                        }
                      }

                      Logger.Debug("[Uninstall Monitor] > Stop Deleting Leftovers");

                      Logger.Debug("[Uninstall Monitor] > Start Deleting Registry Leftovers");
                      var registryRepairUtils = new RegistryRepairUtils(this.Logger);
                      // Registry deletions are not individually guarded; an exception here goes to
                      // the outer loop catch and skips the snapshot removal below.
                      foreach (var registryLeftover in registryLeftovers)
                      {
                        registryRepairUtils.DeleteRegistryKey(registryLeftover);
                      }

                      Logger.Debug("[Uninstall Monitor] > Stop Deleting Registry Leftovers");
                    }
                    else
                    {
                      // With no file leftovers, the app is dropped from the snapshot and the
                      // iteration ends through continue, which skips the removal and log lines
                      // further down. Registry leftovers are not checked in this case.
                      if (leftovers.Count == 0)
                      {
                        Logger.Debug("[Uninstall Monitor] > No Leftovers. Move on");
                        installedApps.Remove(uninstalledApps.FirstOrDefault());
                        continue;
                      }

                      // Leftovers are mapped to the same FileErrorItem shape used by the deletion
                      // branch, together with app name, size, version and the raw registry
                      // leftovers.
                      var appData = JsonConvert.SerializeObject(new
                      {
                        AppName = app.Name,
                        AppSize = app.Size,
                        AppVersion = app.Version,
                        Leftovers = leftovers.Select(fileFix => new FileErrorItem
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
                          ShouldFix = true,
                        }),
                        RegistryLeftovers = registryLeftovers
                      });

                      var data = Encoding.UTF8.GetBytes(appData);

                      Logger.Debug("[Uninstall Monitor] >  Leftover Data: " + appData);

                      // The file goes under CommonApplicationData rather than a user profile,
                      // because the service and the user-session process share no profile.
                      var fennoLinAppdataDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        Constants.FennoLinAppName);
                      if (!Directory.Exists(fennoLinAppdataDir))
                      {
                        Directory.CreateDirectory(fennoLinAppdataDir);
                      }

                      var path = Path.Combine(fennoLinAppdataDir,
                        "leftovers");
                      // Any previous leftovers file is deleted so that the new one replaces it.
                      if (File.Exists(path))
                      {
                        File.Delete(path);
                        Logger.Debug("[Uninstall Monitor] >  Leftover File Created: " + path);
                      }

                      // The UTF-8 JSON is stored as Base64 text, and it is written before the
                      // companion executable is started.
                      File.WriteAllText(path, Convert.ToBase64String(data));
                      Logger.Debug("[Uninstall Monitor] >  Leftover File Created: " + path);

                      Logger.Debug("[Uninstall Monitor] > Opening Popup");
                      // The companion executable is started in the current user's session with the
                      // --appuninstalled flag; the first token of the command line repeats the
                      // executable path.
                      ProcessExtensions.StartProcessAsCurrentUser(
                        Path.Combine(fennoLinInstallPath, Constants.EvlaNexAppFileName),
                        Path.Combine(fennoLinInstallPath, Constants.EvlaNexAppFileName) +
                        " --appuninstalled");
                      Logger.Debug("[Uninstall Monitor] > Popup Opened");
                    }
                }

                // This removal runs whether or not the popup rules passed, so an app skipped
                // because a process was running or the popup was disabled is not handled again.
                installedApps.Remove(uninstalledApps.FirstOrDefault());
                Logger.Debug("[Uninstall Monitor] > Application Removed from Installed > " + uninstalledApps.FirstOrDefault().Name);
              }
              else
              {
                Logger.Debug("[Uninstall Monitor] > Unable to get DraleRel Installed Path");
              }
            }
          }
          catch (Exception ex)
          {
            // Any exception ends only the current iteration; the while loop keeps polling.
            Logger.Debug("[SERVICE LOOP] > Error > " + ex);
            CrashReporter.Report(ex, ErrorLevel.Error);
          }
        }
      });
      try
      {
        worker.Start();
      }
      catch (Exception ex)
      {
        ex.Data.Add("Service Start", "");
        CrashReporter.ReportIgnoreSettings(ex, ErrorLevel.Error);
      }
    }

    /// <summary>
    /// Stops the worker thread from outside it.
    /// </summary>
    protected override void OnStop()
    {
      worker.Abort();
    }
    /// <summary>
    /// Compares each running process's name exactly and case-sensitively, without an extension; any
    /// failure while enumerating gives false.
    /// </summary>
    public bool isProcessActive(string processName)
    {
      bool isProccesExistsValue = false;

      try
      {
        Process[] processCollection = Process.GetProcesses();
        List<Process> proceses = new List<Process>(processCollection);
        foreach (Process clsProcess in proceses)
        {
          if (clsProcess.ProcessName == processName)
          {
            isProccesExistsValue = true;
            break;
          }
        }
      }
      catch
      {
        //empty
      }

      return isProccesExistsValue;
    }
    /// <summary>
    /// The result is ANDed across every user hive that has the product key. For example, users
    /// holding "1" and "0" give false, users with no value give true, and a hive without the key
    /// leaves the result unchanged.
    /// </summary>
    public bool ShouldShowPopup()
    {
      bool shouldShowPopup = true;
      using (RegistryKey usersKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
      {
        foreach (var subkey in usersKey.GetSubKeyNames())
         {
            using (RegistryKey imageKey = usersKey.OpenSubKey(subkey + "\\Software\\DraleRel", false))
          {
            if (imageKey != null)
            {
              string installPath = imageKey.GetValue("IsUninsatllAppPopupEnabled") as string;
              if (!string.IsNullOrEmpty(installPath))
              {
                shouldShowPopup &= installPath == "1";
              }
            }
          }
        }
      }

      return shouldShowPopup;
    }
    /// <summary>
    /// Finds which Users subkey holds the product key for the console user and returns its path
    /// relative to HKEY_USERS. If no hive matches that user, it falls back to the last hive found
    /// that has the key, or null.
    /// </summary>
    public string GetCurrentLoggedUserFennoLinRegistry()
    {
      var currentLoggedUser = GetCurrentlyLoggedUser();
      string fennoLinRegistryName = null;
      using (RegistryKey usersKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
      {
        foreach (var subkey in usersKey.GetSubKeyNames())
        {
          using (RegistryKey imageKey = usersKey.OpenSubKey(subkey + "\\Volatile Environment", false))
          {
            if (imageKey != null)
            {
              string userDomeain = imageKey.GetValue("USERDOMAIN") as string;
              string userName = imageKey.GetValue("USERNAME") as string;
              if (!string.IsNullOrEmpty(userDomeain) && !string.IsNullOrEmpty(userName) && string.Equals(userDomeain + "\\" + userName, currentLoggedUser, StringComparison.OrdinalIgnoreCase))
              {
                using (RegistryKey imageKey2 = usersKey.OpenSubKey(subkey + "\\Software\\DraleRel", false))
                {
                  if (imageKey2 != null)
                  {
                    // Substring(11) removes the "HKEY_USERS\" prefix from the key's full name, so
                    // GetFennoLinSetting can open the path under the Users base key.
                    return imageKey2.Name.Substring(11, imageKey2.Name.Length - 11);
                  }
                }
              }
            }
          }
          // Every hive with the key overwrites the fallback, so the last one enumerated wins.
          using (RegistryKey imageKey = usersKey.OpenSubKey(subkey + "\\Software\\DraleRel", false))
          {
            if (imageKey != null)
            {
              fennoLinRegistryName = imageKey.Name.Substring(11, imageKey.Name.Length - 11);
            }
          }
        }
      }

      return fennoLinRegistryName;
    }
    /// <summary>
    /// Returns the named value only if it is stored as a string under the chosen user's product
    /// key; a missing key, a missing value or a non-string value gives null.
    /// </summary>
    public string GetFennoLinSetting(string settingName)
    {
      string fennoLinRegistryName = GetCurrentLoggedUserFennoLinRegistry();
      if (fennoLinRegistryName != null)
      {
        using (RegistryKey usersKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
        {
          using (RegistryKey imageKey = usersKey.OpenSubKey(fennoLinRegistryName, false))
          {
            if (imageKey != null)
            {
              string logEnabled = imageKey.GetValue(settingName) as string;
              if (logEnabled != null)
              {
                return logEnabled;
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
        using (var searcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem"))
        using (var collection = searcher.Get())
        {
          var managementBaseObjects = collection.Cast<ManagementBaseObject>();
          return (string)managementBaseObjects.First()["UserName"];
        }
      }
      catch (Exception ex)
      {
        //empty
        return null;
      }
    }
    /// <summary>
    /// Returns true only when it has launched the new-service popup; the caller uses this to pause.
    /// The first call with a non-empty list only records a baseline and returns false.
    /// </summary>
    public bool HandleNewServices()
    {

      try
      {
        var newServices = new List<WindowsService>();
        var currentServices = uninstallerService.GetInstalledServices();
        if (currentServices != null && currentServices.Count > 0)
        {
          if (installedServices == null || installedServices != null && installedServices.Count == 0)
          {
            installedServices = currentServices;
            Logger.Debug("[HandleNewServices] > InstalledServices Initialized > " + string.Join(", ", installedServices.Select(s => s.Name)));

          }
          else
          {
            Logger.Debug("[HandleNewServices] > CurrentSerivces Initialized > " + string.Join(", ", currentServices.Select(s => s.Name)));

            // Services that disappear are timestamped in removedService, so that a quick
            // reappearance is not treated as new.
            foreach (var svc in installedServices.ToList())
            {
              if (!currentServices.Any(s => s.Name == svc.Name))
              {
                installedServices.Remove(svc);
                removedService.Add(svc, DateTime.Now);
                Logger.Debug("[HandleNewServices] > Service Removed from  > InstalledServices" + svc.Name);
              }
            }

            foreach (var svc in currentServices)
            {
              if (!installedServices.Any(s => s.Name == svc.Name))
              {
                // A service removed less than 5 minutes ago is quietly taken back into the list.
                // For example, a service that reappears 3 minutes after removal has an elapsed
                // time of 3, which is under 5, so no popup is shown.
                var removedServiceItem = removedService.FirstOrDefault(s => s.Key != null && s.Key.Name == svc.Name);
                if (removedServiceItem.Key != null)
                {
                  TimeSpan elapsedTime = DateTime.Now - removedServiceItem.Value;
                  if (elapsedTime.TotalMinutes < 5)
                  {
                    installedServices.Add(svc);
                    removedService.Remove(removedServiceItem.Key);
                    continue;
                  }
                }
                newServices.Add(svc);
                installedServices.Add(svc);
                Logger.Debug("[HandleNewServices] > Service Added to InstalledServices and NewServices > " + svc.Name);
              }
            }

            var isNewServicePopupEnabled = GetFennoLinSetting("NewServicePopupEnabled");
            Logger.Debug("[HandleNewServices] > Pre Show > PopupEnabled: " + isNewServicePopupEnabled);
            Logger.Debug("[HandleNewServices] > Pre Show > NewServices: " + string.Join(", ", newServices.Select(s => s.Name)));
            // Services with empty names are filtered out only after logging, so the logs still
            // show them.
            newServices = newServices.Where(s => !String.IsNullOrEmpty(s.Name)).ToList();
            // A popup requires the user's NewServicePopupEnabled value to be the string "1", a
            // known install path, and neither companion process running.
            if (newServices.Count > 0 && isNewServicePopupEnabled == "1")
            {
              var fennoLinInstallPath = RegistryUtils.GetFennoLinInstallPath();
              if (!string.IsNullOrEmpty(fennoLinInstallPath) && !isProcessActive(Constants.EvlaNexAppName) && !isProcessActive(Constants.FennoLinAppName))
              {
                // At most 5 services are passed on; for example, 8 new services become the first 5
                // in list order.
                if (newServices.Count > 5)
                {
                  newServices = newServices.Take(5).ToList();
                }
                var finalServices = new List<WindowsService>();
                foreach (var newService in newServices)
                {
                  // GetPerUserServices rescans the registry for each candidate; services whose
                  // display name appears in that set are left out.
                  if (!GetPerUserServices().ToList().Contains(newService.Name))
                  {
                    finalServices.Add(newService);
                  }
                }

                // If every candidate was filtered out, nothing is launched and the removedService
                // cleanup below is skipped in this call.
                if(finalServices.Count == 0)
                {
                  return false;
                }

                Logger.Debug("[HandleNewServices] > Show Data > FinalServices: " + string.Join(", ", finalServices.Select(s => s.Name)));

                // The service list is passed as Base64 JSON on the command line, not through a
                // file.
                var servicesData = JsonConvert.SerializeObject(finalServices);

                var data = Encoding.UTF8.GetBytes(servicesData);
                ProcessExtensions.StartProcessAsCurrentUser(
                  Path.Combine(fennoLinInstallPath, Constants.EvlaNexAppFileName),
                  Path.Combine(fennoLinInstallPath,
                    Constants.EvlaNexAppFileName) + " --serviceinstalled --services " +
                  Convert.ToBase64String(data));

                return true;
              }

            }

            // Removal entries older than 5 minutes are pruned, so the map holds only entries still
            // inside the reappearance window.
            var itemsToRemove = removedService.Where(s => s.Key != null && s.Value < DateTime.Now.AddMinutes(-5)).ToList();
            foreach(var item in itemsToRemove)
            {
              removedService.Remove(item.Key);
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
    /// Lazily yields the DisplayName of each service key under the Services registry key whose Type
    /// value reads 224 as text; keys missing either value are skipped.
    /// </summary>
    private IEnumerable<string> GetPerUserServices()
    {
      using (RegistryKey registry = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64))
      {
        using (RegistryKey servicesKey = registry.OpenSubKey(@"SYSTEM\CurrentControlSet\Services",false))
        {
          string[] subKeys = servicesKey.GetSubKeyNames();
          foreach (string subKey in subKeys)
          {
            using (RegistryKey service = servicesKey.OpenSubKey(subKey,false))
            {
              var type = service.GetValue("Type");
              var dispName = service.GetValue("DisplayName");
              if(type != null && dispName != null && type.ToString() =="224")
              {
                yield return dispName.ToString();
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Builds a new logger on every access, which reads the registry setting and makes sure the log
    /// folder exists. If any step throws, it falls back to LoggerNoLog.
    /// </summary>
    private ILog Logger
    {
      get
      {
        try
        {
          int loggerlevel = 0;
          if (this.GetFennoLinSetting("IsLogReportsEnabled") == "1")
          {
            loggerlevel = 0;
          }
          string programDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel", "logs");
          if (!Directory.Exists(programDataFolder))
          {
            System.IO.Directory.CreateDirectory(programDataFolder);
          }

          return new LoggerNLog(Path.Combine(programDataFolder, "DraleRel.Uninstaller.log"), loggerlevel, false, true);
        }
        catch (Exception)
        {
          //empty
        }

        return new LoggerNoLog();
      }
    }

    #endregion
  }
}
