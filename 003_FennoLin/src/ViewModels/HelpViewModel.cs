/*
 * Backs the help window: it shows the product text and version and routes its link buttons. The
 * constructor sets IsActivated from whether the registration status is paid, picks BelvarexText
 * from that, and reads the current version. FennoLinSupportButtonClick maps a key either to a full
 * Constants URL or to a suffix appended to FENNOLIN_URL, then opens it with
 * ProcessUtils.StartDownloadBrowser. The about key toggles ShowAbout instead. The bugreport key
 * either offers an update through the shell's settings view model or starts the bug report
 * program.
 */
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using Services;
using Services.Definitions;
using Services.Interfaces;
using FennoLin.Interfaces.ViewModels;
using FennoLin.Utils;
using FennoLin.Views;

namespace FennoLin.ViewModels
{
    public class HelpViewModel : BindableBase
    {
        private readonly IUpdaterService _updaterService;
        private readonly IShellViewModel _shellViewModel;
        private bool _isActivated;
        private bool _showAbout;
        private string _currentVersion;
        private string _belvarexText;
        private DelegateCommand<string> _gotoFennoLinSupportButtonClick;
        /// <summary>
        /// Closed through a null-conditional call in the bugreport update path, so it can be left
        /// null.
        /// </summary>
        public HelpView HelpView;

        public HelpViewModel(IAppUpdateEngine appUpdateEngine, IUpdaterService updaterService, IShellViewModel shellViewModel)
        {
            _updaterService = updaterService;
            _shellViewModel = shellViewModel;
            var subscriptionUtils = new SubscriptionUtils();
            // Only RegisteredPaid counts as activated; every other status gives the plain product
            // text.
            IsActivated = (subscriptionUtils.getRegistrationStatus("", false) == RegistrationResponseTypes.RegisteredPaid);
            if (IsActivated)
            {
                BelvarexText = "DraleRel Pro";
            }
            else
            {
                BelvarexText = "DraleRel";
            }

            CurrentVersion = appUpdateEngine.CurrentVersion.ToString();
        }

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

        public bool ShowAbout
        {
            get
            {
                return _showAbout;
            }

            set
            {
                SetProperty(ref _showAbout, value);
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
        public string BelvarexText
        {
            get
            {
                return _belvarexText;
            }

            set
            {
                SetProperty(ref _belvarexText, value);
            }          
        }
        /// <summary>
        /// Created on first read and cached; its CanExecute always returns true.
        /// </summary>
        public ICommand FennoLinSupportButtonClick
        {
            get
            {
                return _gotoFennoLinSupportButtonClick ?? (_gotoFennoLinSupportButtonClick =
                           new DelegateCommand<string>(ExecuteFennolinSupportButtonClick, CanExecuteExecuteFennolinSupportButtonClick));
            }
        }

        private void ExecuteFennolinSupportButtonClick(string param)
        {
            // Stays true except for the two social links, and is passed as the last argument of
            // StartDownloadBrowser.
            bool https = true; 
            // This is the default for any key not matched below, so an unknown or null parameter
            // opens FENNOLIN_URL itself.
            string url = Constants.FENNOLIN_URL;
            switch (param ?? "")
            {
                // Cases that use = replace the base URL; cases that use += append their suffix to
                // FENNOLIN_URL with no separator added.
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

                case "guide":
                    {
                        url += Constants.FENNOLIN_HELP_GUIDE_LINK;
                        break;
                    }

                case "faq":
                    {
                        url += Constants.FENNOLIN_FAQ_LINK;
                        break;
                    }

                case "download":
                    {
                        url += Constants.FENNOLIN_PRO_DOWNLOAD;
                        break;
                    }

                case "additonal":
                    {
                        url += Constants.FENNOLIN_ADDITIONAL_LINK;
                        break;
                    }

                case "new":
                    {
                        url += Constants.FENNOLIN_NEW_LINK;
                        break;
                    }

                case "support":
                    {
                        url = Constants.FENNOLIN_SUPPORT_LINK;
                        break;
                    }

                case "my-account":
                    {
                        // For example, the my-account key opens FENNOLIN_URL followed directly by
                        // "activation-code/".
                        url += "activation-code/";
                        break;
                    }

                case "about":
                    {
                        // Toggles from the backing field without opening a browser, so pressing
                        // about twice hides the panel again.
                        ShowAbout = !_showAbout;
                        return;
                    }
                case "trial":
                    {
                        url += Constants.FENNOLIN_TRIAL_LINK;
                        break;
                    }
                case "bugreport":
                    {
                        // When a newer version is available, the user is offered an update instead
                        // of the bug report program; choosing Cancel does nothing further.
                        if (_updaterService.NewAppVersionAvailable())
                        {
                            var mbResult = FennolinMessageBox.ShowDialog("Update Available",
                                "You are running an older version of DraleRel. Please click the button below to update to the latest software version",
                                "If the issue remains after updating please report the bug.", 
                                FennoLinMessageBoxType.OKCancel, "Update", false, false, "", null, 600, 265, System.Windows.TextAlignment.Center, "Cancel");
                            
                            if (mbResult == FennoLinMessageBoxResult.OK)
                            {
                                // The help window closes first. The shell then shows the settings
                                // tab with its update section selected and runs UpdateCommand with
                                // true.
                                HelpView?.Close();
                                _shellViewModel.IsSettingsTabSelected = true;
                                _shellViewModel.SettingsVM.UpdateSelected = true;
                                _shellViewModel.SettingsVM.Update.CheckForUpdatesViewModel.UpdateCommand.Execute(true);
                            }
                        }
                        else
                        {
                            // open bug report window
                            System.Diagnostics.Process.Start(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName),
                                Services.Definitions.Constants.BUG_REPORT_APP));
                        }
                        // Both bugreport branches return here, so no browser opens; the bug report
                        // program is found in the directory of the running executable.
                        return;
                    }
            }

            ProcessUtils.StartDownloadBrowser(url, "Please go to " + url, https);
        }

        private bool CanExecuteExecuteFennolinSupportButtonClick(string param)
        {
            return true;
        }
    }
}
