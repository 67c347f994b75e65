/*
 * Backs the popup shown after a program has been uninstalled. The constructor reads a leftovers
 * file from the application's common data folder, Base64-decodes it to UTF-8 JSON, builds an
 * UninstalledAppVM from it and deletes the file, so the data is consumed once; any failure before
 * that shuts the app down. The main button runs Complete, which closes the popup and either cleans
 * the recorded leftover files and registry entries or, when no files are recorded, starts a scan
 * in the main application. After cleaning, it starts this helper again with the removal counts so
 * a results popup can report them, then shuts down.
 */
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Services;
using Services.Definitions;
using Services.Infrastructure;
using Services.Interfaces;
using Services.Interfaces.Antispyware;
using Services.Interfaces.Uninstaller;
using Services.Models;
using Services.Reporsitories.Interfaces;
using Services.Localization;
using Services.Utils;
using SharpRaven.Data;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Input;
using EvlaNex.Events;

namespace EvlaNex.ViewModels
{
    /// <summary>
    /// The view binds to these properties. SetProperty raises change notifications so that bound
    /// controls update.
    /// </summary>
    public class AppUinstalledPopupViewModel : BindableBase
    {
        ILog _logger;
        IFileSpywareFixer _fileSpywareFixe;
        IApplicationSettings _applicationSetting;
        IUninstallerService _uninstallerService;
        ICleanHistroyRepository _cleanHistroyRepository;
        IEventAggregator _eventAggregator;

        public AppUinstalledPopupViewModel(IUninstallerService uninstallerService,
            ILog logger,
            IFileSpywareFixer fileSpywareFixer,
            IApplicationSettings applicationSetting,
            ICleanHistroyRepository cleanHistroyRepository,
            IEventAggregator eventAggregator)

        {
            _uninstallerService = uninstallerService;
            _logger = logger;
            _applicationSetting = applicationSetting;
        _fileSpywareFixe = fileSpywareFixer;
            _cleanHistroyRepository = cleanHistroyRepository;
            _eventAggregator = eventAggregator;

            try
            {
                Services.Utils.RegistryUtils.GetFennoLinInstallPath();
                // The folder is created if it is missing. On a run with no leftovers file, reading
                // it then throws, which leads to shutdown.
                var commonFolderForAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Constants.FennoLinAppName);
                if (!Directory.Exists(commonFolderForAppData))
                {
                    Directory.CreateDirectory(commonFolderForAppData);
                }

                var leftOversfilePath = Path.Combine(commonFolderForAppData, "leftovers");

                // The file holds Base64 text whose decoded bytes are the JSON of an
                // UninstalledAppVM.
                // Only a file owned by the Administrators group or SYSTEM is read.
                var leftOversOwner = new FileInfo(leftOversfilePath).GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
                if (leftOversOwner == null || !(leftOversOwner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) || leftOversOwner.IsWellKnown(WellKnownSidType.LocalSystemSid)))
                {
                    throw new UnauthorizedAccessException();
                }
                var converted1 = Convert.FromBase64String(System.IO.File.ReadAllText(leftOversfilePath));
                var base64DString = Encoding.UTF8.GetString(converted1);
                UninstalledApp = JsonConvert.DeserializeObject<UninstalledAppVM>(base64DString);
                // For example, JSON with an empty FilesLeft array, or none at all, gives
                // HasLeftovers false, even when registry entries are listed.
                HasLeftovers = UninstalledApp?.FilesLeft != null && UninstalledApp.FilesLeft.Count > 0;
                try
                {
                    // The file is deleted once it has been read. A failed delete is ignored, so
                    // the popup still goes ahead.
                    Services.Admin.DataFiles.Delete(leftOversfilePath);
                }
                catch (Exception execption)
                {
                }
            }
            catch (Exception exception)
            {
                // Shutdown does not end the constructor: the commands below are still created.
                Application.Current.Shutdown();
            }

            var subscriptionUtils = new SubscriptionUtils();
            // IsActive is true only for a registered license.
            IsActive = subscriptionUtils.getRegistrationStatus("", false) == RegistrationResponseTypes.RegisteredPaid;

            CompleteCommand = new DelegateCommand(Complete);
            ToggleShowDetails = new DelegateCommand(ShowHideDetails);
            ToggleUninstallService = new DelegateCommand(ExecuteToggleUninstallService);
            OpenLinkCommand = new DelegateCommand(ExecuteOpenLinkCommand);
            ClosePopupCommand = new DelegateCommand(() =>
            {
                eventAggregator.GetEvent<CloseWindowInstantlyEvent>().Publish();
            });

            // ShouldShowPopup holds the inverse of the stored setting, and
            // ExecuteToggleUninstallService writes its inverse back, so the check box and the
            // setting stay consistent.
            ShouldShowPopup = !Services.Utils.RegistryUtils.GetRegistrySettingValue("IsUninsatllAppPopupEnabled", true, true);
        }

        UninstalledAppVM uninstalledApp;
        public UninstalledAppVM UninstalledApp
        {
            get { return uninstalledApp; }
            set { SetProperty(ref uninstalledApp, value); }
        }

        bool shouldShowPopup;
        public bool ShouldShowPopup
        {
            get { return shouldShowPopup; }
            set { SetProperty(ref shouldShowPopup, value); }
        }

        bool showDetails;

        public bool ShowDetails
        {
            get { return showDetails; }
            set { SetProperty(ref showDetails, value); }
        }

        bool hasLeftovers;
        public bool HasLeftovers
        {
            get { return hasLeftovers; }
            set { SetProperty(ref hasLeftovers , value); }
        }

        bool isActive;

        public bool IsActive
        {
            get { return isActive; }
            set { SetProperty(ref isActive, value); }
        }



        public ICommand ToggleUninstallService { get; private set; }
        public ICommand CompleteCommand { get; private set; }
        public ICommand ToggleShowDetails { get; private set; }

        public ICommand OpenLinkCommand { get; private set; }

        public ICommand ClosePopupCommand { get; private set; }

        /// <summary>
        /// Starts the main application with scan arguments, then shuts this helper down. A
        /// Win32Exception from Process.Start, such as for a declined elevation or a missing file,
        /// is ignored; any other exception is rethrown before Shutdown is reached.
        /// </summary>
        private void StartScan()
        {
            var pathOfApp = FileUtils.GetPathOfFileInSameDirectory(Constants.FennoLinAppFileName);
            var startnfo = new ProcessStartInfo(pathOfApp, "/startscan --popup uninstall");

            try
            {
                Process.Start(startnfo);
            }
            catch (Win32Exception)
            {
               
            }
            catch (Exception)
            {
                throw;
            }

            Application.Current.Shutdown();
        }


        /// <summary>
        /// Removes the leftovers, counts what is really gone, and hands the counts to a new
        /// instance of this helper. A null UninstalledApp ends the app with nothing cleaned.
        /// </summary>
        private void StartClean()
        {
            Application.Current.MainWindow?.Close();

            if (UninstalledApp == null)
            {
                Application.Current.Shutdown();
                return;
            }

            var fileErrorRepairUtils = new FileErrorRepairUtils(_logger, null, _cleanHistroyRepository);
            var removedRegistryKeysCount = 0;


            // machine-wide leftovers are cleaned through the service first
            try
            {
                var serviceResult = Services.Admin.LeftoversViaService.Clean(UninstalledApp.Name);
                _logger?.Info("[Uninstall popup] machine-wide leftovers of " + UninstalledApp.Name + ": " + (serviceResult ?? "not through the service"));
            }
            catch (Exception ex)
            {
                _logger?.Error("[Uninstall popup] service clean: " + ex.Message);
            }

            var removedFilesCount = UninstalledApp.RemoveFilesLeft(fileErrorRepairUtils);

            var registryRepairUtils = new RegistryRepairUtils(_logger);

            foreach (var registryKey in UninstalledApp.RegKeysLeft ?? new List<string>())
            {
                if (string.IsNullOrEmpty(registryKey)) { continue; }

                try
                {
                    // An entry containing the separator names a value: the text before it is the
                    // key path and the text after it is the value name. An entry without the
                    // separator deletes the whole key.
                    if (registryKey.Contains("|&*%|"))
                    {
                        var keys = registryKey.Split(new string[] { "|&*%|" }, StringSplitOptions.RemoveEmptyEntries);

                        // If the split does not give exactly two parts, nothing is deleted, but
                        // the re-probe below still runs and may count the entry.
                        if (keys != null && keys.Length == 2)
                        {
                            string regKey = keys[0];
                            string valueName = keys[1];

                            registryRepairUtils.DeleteRegistryValue(regKey, valueName);
                        }
                    }
                    else
                    {
                        registryRepairUtils.DeleteRegistryKey(registryKey);
                    }
                    // only count it once a re-probe finds it gone
                    if (UninstalledAppVM.RegistryLeftoverGone(registryRepairUtils, registryKey))
                    {
                        removedRegistryKeysCount++;
                    }
                }
                catch (Exception e)
                {
                    e.Data["METHOD"] = "UninstallApps";
                    e.Data["FILE"] = registryKey;
                    CrashReporter.Report(e, ErrorLevel.Warning);
                }
            }

            // Wraps the name in quotes and backslash-escapes any inner quotes so it stays a single
            // argument. For example, My "Tool" becomes "My \"Tool\"", and a null name becomes "".
            var quotedAppName = "\"" + (UninstalledApp.Name ?? string.Empty).Replace("\"", "\\\"") + "\"";
            var pathOfApp = FileUtils.GetPathOfFileInSameDirectory(Constants.EvlaNexAppFileName);
            // This helper's own executable is started, not the main application, passing the name
            // and both counts.
            var startnfo = new ProcessStartInfo(pathOfApp, $"--appuninstalledcleaned --uninstsalledapp {quotedAppName} --uninstsalledappleftovers {removedFilesCount} --uninstalledappregistry {removedRegistryKeysCount}");

            try
            {
                Process.Start(startnfo);
            }
            catch (Win32Exception win32Exception)
            {
                // likely the user clicked "No" to the UAC prompt - nothing to handle, just shut down
            }
            catch (Exception e)
            {
                e.Data["METHOD"] = "UninstallApps > StartClean";
                CrashReporter.Report(e, ErrorLevel.Error);
            }

            // Shutdown follows whether or not the new process started.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// The click is recorded and the popup closed first, since both the clean and the scan end
        /// with Shutdown.
        /// </summary>
        private void Complete()
        {
            PopupTracker.Clicked();
            _eventAggregator.GetEvent<CloseWindowInstantlyEvent>().Publish();
            // HasLeftovers was set in the constructor from the file list only, so leftovers made
            // up only of registry entries lead to a scan instead of a clean.
            if (HasLeftovers)
            {
                StartClean();
            }
            else
            {
                StartScan();
            }
        }

        private void ShowHideDetails()
        {
            ShowDetails = !ShowDetails;
        }

        private void ExecuteToggleUninstallService()
        {
            // the check box is inverted: checked means the popup is switched off
            Services.Utils.RegistryUtils.SetRegistrySettingValue("IsUninsatllAppPopupEnabled", !ShouldShowPopup);
        }

        private void ExecuteOpenLinkCommand()
        {
            try
            {
                // The purchase link is built in three steps, each taking the previous URL. Any
                // failure, including in opening the browser, is ignored.
                var buyTorviraUrl = Constants.BuyUninstallerPopupUrl();
                buyTorviraUrl = Services.Utils.AppCounting.Purchase(buyTorviraUrl, "popup", "leftovers"); buyTorviraUrl = Services.Utils.CheckoutHandoff.Prepare(buyTorviraUrl, "uninstall_offer");
                FennoLin.Utils.ProcessUtils.StartDownloadBrowser(buyTorviraUrl, Loc.F("Updater.Common.PleaseGoTo", buyTorviraUrl), true);
            }
            catch
            {
                // ignored
            }
        }
    }

    /// <summary>
    /// Shape of the deserialized leftovers JSON: the program's name, size and version, plus its
    /// leftover files and registry entries.
    /// </summary>
    public class UninstalledAppVM : BindableBase
    {
        string name;
        public string Name
        {
            get { return name; }
            set { SetProperty(ref name, value); }
        }

        ulong size;
        public ulong Size
        {
            get { return size; }
            set { SetProperty(ref size, value); }
        }

        string version;
        public string Version
        {
            get { return version; }
            set { SetProperty(ref version, value); }
        }

        public List<FileErrorItem> FilesLeft { get => filesLeft; set => SetProperty(ref filesLeft, value); }
        /// <summary>
        /// RegKeysLeft sets its field directly, so unlike the other properties it raises no change
        /// notification.
        /// </summary>
        public List<string> RegKeysLeft { get => _regKeysLeft; set => _regKeysLeft = value; }

        List<FileErrorItem> filesLeft;
        private List<string> _regKeysLeft;

        /// <summary>
        /// Removes what each leftover file item names: its folder when the file name is a mask
        /// ("*.*", as the service writes it). An item counts as removed only once nothing it names
        /// is left on the disk; one already gone counts without a delete attempt. For example,
        /// three entries, one missing, one deleted and one whose delete throws, give 2.
        /// </summary>
        internal int RemoveFilesLeft(FileErrorRepairUtils fileErrorRepairUtils)
        {
            var removedFilesCount = 0;
            foreach (var item in FilesLeft ?? new List<FileErrorItem>())
            {
                if (item == null) { continue; }
                try
                {
                    if (!LeftoverGone(item))
                        fileErrorRepairUtils.genericDeleteFile(item, false, ShredType.SpaceFiller);
                    // only count it once it is really gone from the disk
                    if (LeftoverGone(item))
                        removedFilesCount++;
                }
                catch (Exception ex)
                {
                    // A failure is reported with the method and path attached, and the loop goes
                    // on with the next entry.
                    ex.Data["METHOD"] = "UninstallApps";
                    ex.Data["FILE"] = item.FileName;
                    CrashReporter.Report(ex, ErrorLevel.Warning);
                }
            }
            return removedFilesCount;
        }

        // no file the item names is left, nor a folder it takes away with it
        static bool LeftoverGone(FileErrorItem item)
        {
            string root;
            return FileErrorRepairUtils.FilesOf(item, out root).Count == 0 && root == null;
        }

        // a leftover registry key or value only counts as removed
        // if it is really gone when it is probed again
        internal static bool RegistryLeftoverGone(RegistryRepairUtils utils, string key)
        {
            try
            {
                var keys = key.Split(new string[] { "|&*%|" }, StringSplitOptions.RemoveEmptyEntries);
                using (var k = utils.OpenSubKeyByString(keys[0], false))
                {
                    if (k == null) return true;
                    if (keys.Length == 2 && k.GetValue(keys[1]) == null) return true;
                    return false;
                }
            }
            catch { return false; }
        }
    }
}
