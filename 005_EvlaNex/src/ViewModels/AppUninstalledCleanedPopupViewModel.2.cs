/*
 * Shows the result of a leftover clean. The app name and the file and registry counts come from
 * the launch parameters in App.APP_PARAMS, and IsActive is true only for an active subscription.
 * Commands store a registry setting, open a purchase link and close the window through
 * CloseWindowInstantlyEvent.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Services;
using Services.Definitions;
using Services.Interfaces;
using Services.Interfaces.AppScanner;
using Services.Settings;
using Services.Utils;
using System;
using System.Windows.Input;
using FennoLin.Utils;
using EvlaNex.Events;

namespace EvlaNex.ViewModels
{
    public class AppUninstalledCleanedPopupViewModel : BindableBase
    {

        readonly IEventAggregator _eventAggregator;
        private int leftoverCount;
        private int registryCount;
        private string appName;
        private bool shouldShowPopup;
        private bool isActive;

        public AppUninstalledCleanedPopupViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;

            // These values are copied once at construction; later changes to App.APP_PARAMS are
            // not picked up.
            this.AppName = App.APP_PARAMS.UninstalledApp;
            this.LeftoverCount = App.APP_PARAMS.UninstalledAppLeftovers;
            this.RegistryCount = App.APP_PARAMS.UninstalledAppRegistry;

            // Holds the inverse of "IsUninsatllAppCleanedPopupEnabled", so with the default of
            // true it starts as false; true here means the setting is off.
            ShouldShowPopup = !RegistryUtils.GetRegistrySettingValue<bool>("IsUninsatllAppCleanedPopupEnabled", true);

            ToggleUninstallService = new DelegateCommand(ExecuteToggleUninstallService);
            OpenLinkCommand = new DelegateCommand(ExecuteOpenLinkCommand);

            ClosePopupCommand = new DelegateCommand(() =>
            {
                eventAggregator.GetEvent<CloseWindowInstantlyEvent>().Publish();
            });

            var subscriptionUtils = new SubscriptionUtils();
            this.IsActive = subscriptionUtils.getRegistrationStatus() == RegistrationResponseTypes.Active_Subscription;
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

        private void ExecuteToggleUninstallService()
        {
            // Stores !ShouldShowPopup, the same mapping used at load, so an unchanged property
            // writes back the value that was read. A property set to true stores false.
            RegistryUtils.SetRegistrySettingValue("IsUninsatllAppCleanedPopupEnabled", !ShouldShowPopup);
        }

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
            // The window closes after the link attempt, whether or not opening the link failed.
            _eventAggregator.GetEvent<CloseWindowInstantlyEvent>().Publish();
        }
    }
}
