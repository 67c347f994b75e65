/*
 * Supplies the free-version update popup: the constructor asks HttpRequestUtils for the remote
 * package version and its date and exposes them as bindable properties, and the download command
 * opens the upgrade page in a browser with a source tag.
 */
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Windows.Input;
using Services;
using Services.Definitions;
using FennoLin.Utils;

namespace FennoLin.ViewModels.AppUpdate
{
    public class AppUpdateFreeVersionPopupViewModel : BindableBase
    {
        public AppUpdateFreeVersionPopupViewModel()
        {

            DownloadLatestVersionCommand = new DelegateCommand(() =>
            {
                ExecuteDownloadLatestVersion();
            });

            // The version and date getters are called on the same instance, and only after
            // CheckForUpdates.
            HttpRequestUtils http = new HttpRequestUtils();
            http.CheckForUpdates();
            AvailableVersion = http.getUpdatePackageRemoteVersion();
            AvailableVersionDate = http.getUpdatePackageRemoteVersionDate();


            // Default source tag sent as the src query value; the setter is public, and the tag is
            // read when the command executes, not here.
            UrlSource = "exepopup";
        }

        /// <summary>
        /// Gets the DownloadLatestVersionCommand command.
        /// </summary>
        public ICommand DownloadLatestVersionCommand { get; private set; }
        public string UrlSource { get; set; }
        private string _availableVersion;
        private string _availableVersionDate;
        private bool _showScanAndCleanCompleteMessage;

        private void ExecuteDownloadLatestVersion()
        {
            try
            {
      	        // With UrlSource left at its default the query ends in ?src=exepopup; any
      	        // exception from building the URL or launching is caught, so the command never
      	        // throws.
      	        var url = Constants.UPGRADE_URL + "?src=" + UrlSource;
                ProcessUtils.StartDownloadBrowser(url, Constants.FennoLinGotToWebsiteForUpgrade, true);
            }
            catch (Exception)
            {
            }
        }

        public string AvailableVersion
        {
            get { return _availableVersion; }
            set { SetProperty(ref _availableVersion, value); }
        }

        public string AvailableVersionDate
        {
            get { return _availableVersionDate; }
            set { SetProperty(ref _availableVersionDate, value); }
        }

        public bool ShowScanAndCleanCompleteMessage
        {
            get { return _showScanAndCleanCompleteMessage; }
            set { SetProperty(ref _showScanAndCleanCompleteMessage, value); }
        }

        private string title;
        public string Title
        {
            get { return title; }
            set { SetProperty(ref title, value); }
        }

    }
}
