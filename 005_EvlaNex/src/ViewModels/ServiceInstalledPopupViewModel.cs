/*
 * Backs a popup announcing newly installed Windows services, whose list arrives at start-up as a
 * Base64-encoded UTF-8 JSON parameter. The constructor decodes and checks that list, and shuts the
 * application down if it is missing, malformed or has no named entry. The complete command passes
 * the first named service to the main app and exits. The toggle command writes the inverse of
 * ShouldShowPopup back to the registry setting it was read from.
 */
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Mvvm;
using Services;
using Services.Definitions;
using Services.Infrastructure;
using Services.Models.AdvancedTools.HardwareMonitor;
using Services.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace EvlaNex.ViewModels
{
    public class ServiceInstalledPopupViewModel : BindableBase
    {
        private bool shouldShowPopup;
        private List<WindowsService> newServices;

        public ServiceInstalledPopupViewModel()
        {
            var encodedNewServices = App.APP_PARAMS.NewServices;

            try
            {
                // A null parameter makes FromBase64String throw ArgumentNullException and bad
                // Base64 throws FormatException; both, like a JSON error, land in the catch below.
                var decoded = Convert.FromBase64String(encodedNewServices);
                var newServicesJson = System.Text.Encoding.UTF8.GetString(decoded);

                NewServices = JsonConvert.DeserializeObject<List<WindowsService>>(newServicesJson);

                // A JSON null, an empty list, or entries whose names are all null or empty count
                // as no service.
                if (NewServices == null || NewServices.Count == 0 || NewServices.All(s => String.IsNullOrEmpty(s.Name)))
                {
                    App.Logger.Error("ServiceInstalledPopupViewModel > No Service > " + encodedNewServices + "\n");
                    // Shutdown returns, so the constructor carries on and still creates the
                    // commands and reads the flag below.
                    Application.Current.Shutdown();
                }
            }
            catch (Exception ex)
            {
                // The flag is set to false after one report, so later decode failures are only
                // logged, not sent to the crash reporter.
                bool shouldSendEmptyPopupLog = RegistryUtils.GetRegistrySettingValue("ShouldSendEmptyPopupLog", true, true);

                if (shouldSendEmptyPopupLog)
                {
                    ex.Data.Add("SVCS", encodedNewServices);

                    CrashReporter.Report(ex, SharpRaven.Data.ErrorLevel.Error);

                    RegistryUtils.SetRegistrySettingValue("ShouldSendEmptyPopupLog", false);
                }

                App.Logger.Error("ServiceInstalledPopupViewModel > CONST > " + encodedNewServices + "\n", ex);
                Application.Current.Shutdown();
            }

            CompleteCommand = new DelegateCommand(ExecuteCompleteCommand);

            ToggleServicesMotitor = new DelegateCommand(ExecuteToggleServicesMotitor);

            // Holds the inverse of the stored NewServicePopupEnabled value, so a stored true reads
            // here as false.
            ShouldShowPopup = !RegistryUtils.GetRegistrySettingValue("NewServicePopupEnabled", true, true);
        }

        public bool ShouldShowPopup
        {
            get { return shouldShowPopup; }
            set { SetProperty(ref shouldShowPopup, value); }
        }

        public List<WindowsService> NewServices
        {
            get { return newServices; }
            set { SetProperty(ref newServices, value); }
        }

        public ICommand CompleteCommand {get; private set;}

        private void ExecuteCompleteCommand()
        {
            string service = "";

            // Only the first named entry is passed on. Its UTF-8 name is Base64-encoded so the
            // argument has no spaces or quotes; with no named entry the value after --servicename
            // is empty.
            var firstService = NewServices.FirstOrDefault(s => !String.IsNullOrEmpty(s.Name));

            if (firstService != null)
            {
                service = Convert.ToBase64String(Encoding.UTF8.GetBytes(firstService.Name));
            }

            var psiFennolin = new ProcessStartInfo(FileUtils.GetPathOfFileInSameDirectory(Constants.FennoLinAppFileName), "--showservices --servicename " + service);

            try
            {
                Process.Start(psiFennolin);
            }
            catch (Win32Exception) { /* the user didn't allow privilege elevation */ }
            catch (Exception) { throw; }

            // Reached after a started process or a declined elevation; any other start failure is
            // rethrown and skips this.
            Application.Current.Shutdown();
        }

        public ICommand ToggleServicesMotitor { get; private set; }

        private void ExecuteToggleServicesMotitor()
        {
            // Stores the inverse of the current ShouldShowPopup, mirroring the read in the
            // constructor, so true is written as false.
            RegistryUtils.SetRegistrySettingValue("NewServicePopupEnabled", !ShouldShowPopup);
        }
    }
}
