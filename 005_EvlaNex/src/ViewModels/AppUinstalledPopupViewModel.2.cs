/*
 * Loads a record of a just-uninstalled application from a "leftovers" file under the common
 * application data folder. The record is accepted only when the file's owner is the Administrators
 * group or SYSTEM; it is then decoded from Base64 UTF-8 JSON, and the file is deleted once parsed.
 * Any failure during that load requests application shutdown. Complete closes the window and then
 * takes one of two paths: if leftover files exist, it deletes the listed files and registry
 * entries and launches the EvlaNexAppFileName executable with the counts; otherwise it launches a
 * scan in the FennoLinAppFileName executable. Both paths end by shutting the application down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Windows.Input;
using Microsoft.Win32;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Interactivity.InteractionRequest;
using Prism.Mvvm;
using Services;
using Services.Definitions;
using Services.Infrastructure;
using Services.Interfaces;
using Services.Interfaces.Antispyware;
using Services.Interfaces.AppScanner;
using Services.Interfaces.Uninstaller;
using Services.Models;
using Services.Reporsitories.Interfaces;
using Services.Settings;
using Services.Uninstaller;
using Services.Utils;
using FennoLin.Utils;
using EvlaNex.Events;

namespace EvlaNex.ViewModels
{
    /// <summary>
    /// UninstalledApp and HasLeftovers are set once in the constructor, and Complete reads them to
    /// choose between cleaning and scanning.
    /// </summary>
    public class AppUinstalledPopupViewModel : BindableBase
    {

        readonly ILog _logger;
        readonly IFileSpywareFixer _fileSpywareFixe;
        readonly IApplicationSettings _applicationSetting;
        readonly IUninstallerService _uninstallerService;
        private readonly ICleanHistroyRepository _cleanHistroyRepository;
        private readonly IEventAggregator _eventAggregator;
        private UninstalledAppVM uninstalledApp;
        private bool shouldShowPopup;
        private bool showDetails;
        private bool hasLeftovers;
        private bool isActive;

        public AppUinstalledPopupViewModel(IUninstallerService uninstallerService, ILog logger, IFileSpywareFixer fileSpywareFixer, IApplicationSettings applicationSetting,
            ICleanHistroyRepository cleanHistroyRepository, IEventAggregator eventAggregator)
        {
            this._uninstallerService = uninstallerService;
            this._logger = logger;
            this._applicationSetting = applicationSetting;
            this._fileSpywareFixe = fileSpywareFixer;
            _cleanHistroyRepository = cleanHistroyRepository;
            _eventAggregator = eventAggregator;

            try
            {
                var installedPath = RegistryUtils.GetFennoLinInstallPath();
                string localAppData = System.IO.Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), Constants.FennoLinAppName);

                if (!Directory.Exists(localAppData))
                {
                    Directory.CreateDirectory(localAppData);
                }

                // If this file does not exist, the owner lookup below throws and the catch shuts
                // the application down.
                string leftoverFile = Path.Combine(localAppData, "leftovers");
                // Only a file owned by the Administrators group or SYSTEM is read.
                var leftoverFileOwner = new FileInfo(leftoverFile).GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
                // A null owner, or any owner other than those two well-known SIDs, raises
                // UnauthorizedAccessException, which lands in the same catch as every other load
                // failure.
                if (leftoverFileOwner == null || !(leftoverFileOwner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) || leftoverFileOwner.IsWellKnown(WellKnownSidType.LocalSystemSid)))
                {
                    throw new UnauthorizedAccessException();
                }
                // The text is decoded from Base64, read as UTF-8 and deserialized as JSON, so
                // invalid Base64 or JSON also ends in shutdown.
                var data = Convert.FromBase64String(File.ReadAllText(leftoverFile));
                var str = System.Text.Encoding.UTF8.GetString(data);
                this.UninstalledApp = JsonConvert.DeserializeObject<UninstalledAppVM>(str);
                // Only FilesLeft decides HasLeftovers: a record with zero files but some registry
                // keys makes Complete call StartScan. A null FilesLeft throws here.
                this.HasLeftovers = this.UninstalledApp.FilesLeft.Count > 0;
                // The file is removed only after a successful parse; if any earlier step fails, it
                // stays in place.
                File.Delete(leftoverFile);
            }
            catch (Exception ex)
            {
                // The exception is neither logged nor reported; its only effect is the shutdown
                // request.
                System.Windows.Application.Current.Shutdown();
            }

            var subscriptionUtils = new SubscriptionUtils();
            // True only for Active_Subscription; every other registration status leaves it false.
            this.IsActive = subscriptionUtils.getRegistrationStatus() == RegistrationResponseTypes.Active_Subscription;

            CompleteCommand = new DelegateCommand(Complete);
            ToggleShowDetails = new DelegateCommand(ShowHideDetails);
            ToggleUninstallService = new DelegateCommand(ExecuteToggleUninstallService);
            OpenLinkCommand = new DelegateCommand(ExecuteOpenLinkCommand);

            ClosePopupCommand = new DelegateCommand(() =>
            {
                eventAggregator.GetEvent<CloseWindowInstantlyEvent>().Publish();
            });

            this.ShouldShowPopup = RegistryUtils.GetRegistrySettingValue<bool>("IsUninsatllAppPopupEnabled", true);
        }

        public UninstalledAppVM UninstalledApp
        {
            get { return uninstalledApp; }
            set { SetProperty(ref uninstalledApp, value); }
        }

        public bool ShouldShowPopup
        {
            get { return shouldShowPopup; }
            set { SetProperty(ref shouldShowPopup, value); }
        }

        public bool ShowDetails
        {
            get { return showDetails; }
            set { SetProperty(ref showDetails, value); }
        }

        public bool HasLeftovers
        {
            get { return hasLeftovers; }
            set { SetProperty(ref hasLeftovers, value); }
        }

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
        /// Launches the FennoLinAppFileName executable from this program's directory with
        /// "/startscan --popup uninstall". A Win32Exception is ignored and shutdown still follows;
        /// any other exception is rethrown, so the shutdown is skipped.
        /// </summary>
        private void StartScan()
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo(FileUtils.GetPathOfFileInSameDirectory(Constants.FennoLinAppFileName), "/startscan --popup uninstall");
            try
            {
                System.Diagnostics.Process.Start(startInfo);
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
            catch (Exception)
            {
                throw;
            }

            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// The main window closes before the deletions start. An item counts only when its delete
        /// call returns; a failing item is reported as a warning, with the method and item
        /// attached, and the loop moves on.
        /// </summary>
        private void StartClean()
        {
            System.Windows.Application.Current.MainWindow.Close();

            var fileErrorRepairUtils = new FileErrorRepairUtils(_logger, null, _cleanHistroyRepository);
            var deletedItems = 0;

            foreach (var item in this.UninstalledApp.FilesLeft)
            {
                try
                {
                    fileErrorRepairUtils.genericDeleteFile(item, false, ShredType.Normal);
                    deletedItems++;
                }
                catch (Exception ex)
                {
                    ex.Data.Add("METHOD", "UninstallApps");
                    ex.Data.Add("FILE", item.FileName);

                    CrashReporter.Report(ex, SharpRaven.Data.ErrorLevel.Warning);
                }
            }

            var registryRepairer = new RegistryRepairUtils(_logger);
            var deletedRegistry = 0;

            foreach (var item in this.UninstalledApp.RegKeysLeft)
            {
                try
                {
                    // An entry containing "|&*%|" names a value inside a key, so
                    // "HKCU\Software\X|&*%|Size" deletes value Size of that key. Other entries are
                    // deleted as whole keys.
                    if (item.Contains("|&*%|"))
                    {
                        var values = item.Split(new string[] { "|&*%|" }, StringSplitOptions.RemoveEmptyEntries);
                        // Empty parts are dropped, so "key|&*%|" gives one part and
                        // "a|&*%|b|&*%|c" gives three; such entries are skipped without being
                        // counted or reported.
                        if (values != null && values.Length == 2)
                        {

                            string keyName = values[0];
                            string valueName = values[1];
                            registryRepairer.DeleteRegistryValue(keyName, valueName);
                            deletedRegistry++;
                        }
                    }
                    else
                    {
                        registryRepairer.DeleteRegistryKey(item);
                        deletedRegistry++;
                    }
                }
                catch (Exception ex)
                {
                    ex.Data.Add("METHOD", "UninstallApps");
                    ex.Data.Add("FILE", item);

                    CrashReporter.Report(ex, SharpRaven.Data.ErrorLevel.Warning);
                }
            }

            // Double quotes are stripped so the name stays one quoted argument, and a null name
            // becomes empty. For example, a name of My "App" with 3 files and 2 entries gives:
            // --appuninstalledcleaned --uninstsalledapp "My App" --uninstsalledappleftovers 3
            // --uninstalledappregistry 2.
            var startInfo = new System.Diagnostics.ProcessStartInfo(
                FileUtils.GetPathOfFileInSameDirectory(Constants.EvlaNexAppFileName),
                String.Format("--appuninstalledcleaned --uninstsalledapp \"{0}\" --uninstsalledappleftovers {1} --uninstalledappregistry {2}",
                (UninstalledApp.Name ?? String.Empty).Replace("\"", String.Empty), deletedItems, deletedRegistry));
            try
            {
                System.Diagnostics.Process.Start(startInfo);
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
            catch (Exception ex)
            {
                // Unlike in StartScan, other launch failures are reported as errors and not
                // rethrown, so the shutdown below always runs.
                ex.Data.Add("METHOD", "UninstallApps > StartClean");
                CrashReporter.Report(ex, SharpRaven.Data.ErrorLevel.Error);
            }

            System.Windows.Application.Current.Shutdown();
        }

        private void Complete()
        {
            // The window is closed through the event before branching to either path.
            _eventAggregator.GetEvent<CloseWindowInstantlyEvent>().Publish();
            if (HasLeftovers)
                StartClean();
            else
                StartScan();
        }

        private void ShowHideDetails()
        {
            this.ShowDetails = !this.ShowDetails;
        }

        /// <summary>
        /// Stores the inverse of the current ShouldShowPopup and leaves the property itself
        /// unchanged; when ShouldShowPopup is true, the setting becomes false.
        /// </summary>
        private void ExecuteToggleUninstallService()
        {
            RegistryUtils.SetRegistrySettingValue("IsUninsatllAppPopupEnabled", !ShouldShowPopup);
        }

        /// <summary>
        /// Any failure to open the purchase link is swallowed, and the popup stays open.
        /// </summary>
        private void ExecuteOpenLinkCommand()
        {
            try
            {
                var url = Constants.BuyUninstallerPopup;
                ProcessUtils.StartDownloadBrowser(url, "Please go to " + url);
            }
            catch (Exception)
            {
                
            }
        }
    }

    /// <summary>
    /// Shape of the deserialized leftovers record. RegKeysLeft entries are either key paths or a
    /// key and a value joined by "|&amp;*%|". Unlike the other setters, the RegKeysLeft setter
    /// raises no change notification.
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

        List<FileErrorItem> filesLeft;

        public List<FileErrorItem> FilesLeft
        {
            get { return filesLeft; }
            set { SetProperty(ref filesLeft, value); }
        }

        private List<string> _regKeysLeft;

        public List<string> RegKeysLeft
        {
            get { return _regKeysLeft; }
            set { _regKeysLeft = value; }
        }
    }
}
