/*
 * Backs the popup shown after an uninstalled app's leftovers were cleaned. The constructor copies
 * the app name and the leftover and registry counts from App.APP_PARAMS, reads the show setting
 * from the registry and asks SubscriptionUtils whether the subscription is still active. Its
 * commands save that setting, open a purchase link, or close the window. The link command and the
 * close command both end by publishing CloseWindowInstantlyEvent.
 */
using System;
using System.Windows.Input;
using CommandLine;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Services;
using Services.Definitions;
using Services.Localization;
using Services.Utils;
using FennoLin.Utils;
using EvlaNex.Events;

namespace EvlaNex.ViewModels
{
    public class AppUninstalledCleanedPopupViewModel : BindableBase
    {
        private readonly IEventAggregator _eventAggregator;
        private int leftoverCount;
        private int registryCount;
        private string appName;
        private bool shouldShowPopup;
        private bool isActive;
        
        public AppUninstalledCleanedPopupViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            AppName = App.APP_PARAMS.UninstalledApp;
            LeftoverCount = App.APP_PARAMS.UninstalledAppLeftovers;
            RegistryCount = App.APP_PARAMS.UninstalledAppRegistry;
            // ShouldShowPopup holds the inverse of the stored "IsUninsatllAppCleanedPopupEnabled"
            // value. ExecuteToggleUninstallService writes the inverse back, so loading after a
            // save gives the same ShouldShowPopup.
            ShouldShowPopup = !RegistryUtils.GetRegistrySettingValue("IsUninsatllAppCleanedPopupEnabled", true, true);
            this.ToggleUninstallService = new DelegateCommand(ExecuteToggleUninstallService);
            this.OpenLinkCommand = new DelegateCommand(this.ExecuteOpenLinkCommand);
            this.ClosePopupCommand = new DelegateCommand(() =>
            {
                eventAggregator.GetEvent<CloseWindowInstantlyEvent>().Publish();
            });

            // IsActive is true only when the status check returns RegisteredPaid. Every
            // other response type leaves it false.
            SubscriptionUtils su = new SubscriptionUtils();
            IsActive = su.getRegistrationStatus("", false)
                == RegistrationResponseTypes.RegisteredPaid;
        }
        
        public int LeftoverCount
        {
            get { return leftoverCount; }
            set { SetProperty(ref leftoverCount, value); }
        }
        
        public int RegistryCount
        {
            get { return registryCount; }
            set { SetProperty(ref registryCount, value); }
        }
        
        public string AppName
        {
            get { return appName; }
            set { SetProperty(ref appName, value); }
        }
        
        public bool ShouldShowPopup
        {
            get { return shouldShowPopup; }
            set { SetProperty(ref shouldShowPopup, value); }
        }

        public bool IsActive
        {
            get { return isActive; }
            set { SetProperty(ref isActive, value); }
        }

        public ICommand ToggleUninstallService { get; private set; }
        
        public ICommand OpenLinkCommand { get; private set; }
        
        public ICommand ClosePopupCommand { get; private set; }
        

        /// <summary>
        /// Saves the current ShouldShowPopup, inverted to match how the constructor reads it. It
        /// never changes the property itself.
        /// </summary>
        private void ExecuteToggleUninstallService()
        {
            RegistryUtils.SetRegistrySettingValue("IsUninsatllAppCleanedPopupEnabled", !ShouldShowPopup);
        }
        
        private void ExecuteOpenLinkCommand()
        {
            try
            {
                // The purchase URL is tagged by AppCounting.Purchase with "popup" and
                // "leftovers-cleaned", then passed to CheckoutHandoff.Prepare with
                // "uninstall_offer". The localized message that goes with it includes the URL.
                string url = AppCounting.Purchase(Constants.BuyUninstallerPopupUrl(),"popup","leftovers-cleaned");
                url = CheckoutHandoff.Prepare(url, "uninstall_offer");
                ProcessUtils.StartDownloadBrowser(
                    url,
                    Loc.F("Updater.Common.PleaseGoTo", url),
                    isNoAttempts:true);
            }
            catch (Exception) { }
            // This sits outside the try, so the window closes even when building or opening the
            // link threw and the exception was swallowed.
            this._eventAggregator.GetEvent<CloseWindowInstantlyEvent>().Publish();
        }
    }
}
