/*
 * Shows the About panel's licence and version details and opens external pages for its links. The
 * constructor stores the update engine and a new SubscriptionUtils, then calls Init. Init fills
 * every bound string from the current version and from whether the registration status is paid,
 * and the paid and free states produce different label, code and remaining-days texts.
 * OpenUrlCommand maps a link key to a Constants URL and hands it to
 * ProcessUtils.StartDownloadBrowser. The one exception is the activate key on an unpaid copy,
 * which switches the shell to its update tab instead of opening a browser.
 */
using System;
using System.Windows.Input;
using Autofac;
using Microsoft.Practices.ServiceLocation;
using Prism.Commands;
using Prism.Mvvm;
using Services;
using Services.Definitions;
using Services.Interfaces;
using FennoLin.Interfaces.ViewModels;
using FennoLin.Utils;

namespace FennoLin.ViewModels
{
    public class AboutViewModel : BindableBase, IAboutViewModel
    {
        /// <summary>
        /// Created in the constructor and shared with Init; every registration status, activation
        /// code and days count read in this class comes through it.
        /// </summary>
        private SubscriptionUtils subscriptionUtils;

        // Logging

        private ILog _logger;
        private IAppUpdateEngine _appUpdateEngine;

        /// <summary>
        /// Shown in the view and also read by ExecuteOpenUrlCommand to decide what the activate key
        /// does.
        /// </summary>
        public bool IsActivated
        {
            get
            {
                return _isActivated;
            }

            set
            {
                SetProperty(ref _isActivated, value);
            }
        }

        public string ActivationCode
        {
            get
            {
                return _activationCode;
            }

            set
            {
                SetProperty(ref _activationCode, value);
            }
        }

        public string ActivationCodeLabel
        {
            get
            {
                return _activationCodeLabel;
            }

            set
            {
                SetProperty(ref _activationCodeLabel, value);
            }
        }

        public string SubsciptionType
        {
            get
            {
                return _subsciptionType;
            }

            set
            {
                SetProperty(ref _subsciptionType, value);
            }
        }

        public string CurrentVersion
        {
            get
            {
                return _currentVersion;
            }

            set
            {
                SetProperty(ref _currentVersion, value);
            }
        }

        public string RemainingDays
        {
            get
            {
                return _remainingDays;
            }

            set
            {
                SetProperty(ref _remainingDays, value);
            }
        }

        /// <summary>
        /// Both fields are assigned before Init runs, because Init reads
        /// _appUpdateEngine.CurrentVersion and subscriptionUtils.
        /// </summary>
        public AboutViewModel(IAppUpdateEngine appUpdateEngine, ILog logger)
        {
            _logger = logger;
            _appUpdateEngine = appUpdateEngine;
            subscriptionUtils = new SubscriptionUtils();
            Init();
        }

        private string _activationCode;
        private string _activationCodeLabel;
        private string _subsciptionType;
        private string _currentVersion;
        private string _remainingDays;
        private bool _isActivated;
        private DelegateCommand<string> _openUrlCommand;

        /// <summary>
        /// Built on first read and cached, so the view binds to one command instance; its
        /// CanExecute always returns true.
        /// </summary>
        public ICommand OpenUrlCommand
        {
            get
            {
                return _openUrlCommand ?? (_openUrlCommand =
                           new DelegateCommand<string>(ExecuteOpenUrlCommand, CanExecuteOpenUrlCommand));
            }
        }

        private void ExecuteOpenUrlCommand(string param)
        {
            string url = "";

            // Starts true and is cleared only for the three social links and for the activation
            // link; it goes through as the last argument of StartDownloadBrowser.
            bool https = true;
            // A null parameter is turned into an empty string so the switch can test it.
            switch (param ?? "")
            {
                case "brivenor":
                    {
                        url = Constants.FENNOLIN_URL;
                        break;
                    }

                case "face":
                    {
                        url = Constants.FACEBOOK_URL;
                        https = false;
                        break;
                    }

                case "twitter":
                    {
                        url = Constants.TWITTER_URL;
                        https = false;
                        break;
                    }

                case "linkedin":
                    {
                        url = Constants.LINKEDIN_URL;
                        https = false;
                        break;
                    }

                case "terms":
                    {
                        url = Constants.TERMS_URL;
                        break;
                    }

                case "uninstall":
                    {
                        url = Constants.UNINSATALL_URL;
                        break;
                    }

                case "privicy":
                    {
                        url = Constants.PRIVICY_URL;
                        break;
                    }

                case "license":
                    {
                        url = Constants.LICENSE_URL;
                        break;
                    }

                case "activate":
                    {
                        // An unpaid copy shows "Upgrade Now" instead of a link. The command
                        // therefore resolves IShellViewModel from the Autofac container held by
                        // the service locator, selects its update tab and returns without opening
                        // a browser.
                        if (!IsActivated)
                        {
                            Autofac.ResolutionExtensions.Resolve<IShellViewModel>(ServiceLocator.Current.GetInstance<IContainer>()).IsUpdateTabSelected = true;
                            return;
                        }

                        // For a paid copy ActivationCode holds the download link built in Init, so
                        // that link is opened directly.
                        url = ActivationCode;
                        https = false;
                        break;
                    }
            }

            // The second argument is the same URL prefixed with "Please go to ".
            ProcessUtils.StartDownloadBrowser(url, "Please go to " + url, https);
        }

        private bool CanExecuteOpenUrlCommand(string param)
        {
            return true;
        }

        /// <summary>
        /// Public, and it rereads everything on each call, so calling it again refreshes all bound
        /// texts.
        /// </summary>
        public void Init()
        {
            CurrentVersion = _appUpdateEngine.CurrentVersion.ToString();
            // Only RegisteredPaid counts as activated; any other status falls into the free
            // branch.
            IsActivated = subscriptionUtils.getRegistrationStatus("", false) == RegistrationResponseTypes.RegisteredPaid;
            if (IsActivated)
            {
                SubsciptionType = " Pro";
                ActivationCodeLabel = "DraleRel Pro Download Link:";
                // The link is FENNOLIN_URL followed by "/dl?" and the raw activation code. For
                // example, code ABC gives FENNOLIN_URL + "/dl?ABC".
                ActivationCode = Services.Definitions.Constants.FENNOLIN_URL + "/dl?" + subscriptionUtils.getActivationCode();
                // The offline days count is turned into text with " days" appended, so 30 shows as
                // "30 days".
                RemainingDays = subscriptionUtils.GetSerialExpirationDaysLeftOffiline().ToString() + " days";
            }
            else
            {
                SubsciptionType = "";
                ActivationCodeLabel = "Upgrade Code:";
                ActivationCode = "Upgrade Now";
                RemainingDays = "Free Forever Version";
            }
        }
    }
}
