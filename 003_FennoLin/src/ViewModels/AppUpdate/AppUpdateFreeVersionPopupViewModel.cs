namespace FennoLin.ViewModels.AppUpdate
{
    using System;
    using System.Windows.Input;

    using Microsoft.Practices.ServiceLocation;

    using Prism.Commands;
    using Prism.Events;
    using Prism.Mvvm;

    using Services;
    using Services.AppUpdate;
    using Services.Interfaces;
    using Services.Utils;
    using Services.Definitions;

    using FennoLin.Utils;

    /// <summary>
    /// View model for the app update panel
    /// </summary>
    public class AppUpdateFreeVersionPopupViewModel : BindableBase
    {
        /// <summary>
        /// The available version
        /// </summary>
        private string _availableVersion;

        /// <summary>
        /// The available version date
        /// </summary>
        private string _availableVersionDate;

        /// <summary>
        /// The _ show scan and clean complete message
        /// </summary>
        private bool _showScanAndCleanCompleteMessage;

        /// <summary>
        /// The title
        /// </summary>
        private string title;

        /// <summary>
        /// Gets the download latest version command.
        /// </summary>
        /// <value>
        /// The download latest version command.
        /// </value>
        public ICommand DownloadLatestVersionCommand { get; private set; }

        /// <summary>
        /// Gets or sets the URL source.
        /// </summary>
        /// <value>
        /// The URL source.
        /// </value>
        public string UrlSource { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="AppUpdateFreeVersionPopupViewModel"/> class.
        /// </summary>
        public AppUpdateFreeVersionPopupViewModel()
        {
            this.DownloadLatestVersionCommand = new DelegateCommand(() => this.ExecuteDownloadLatestVersion());

            HttpRequestUtils httpRequestUtils = new HttpRequestUtils();
            httpRequestUtils.CheckForUpdates();

            this.AvailableVersion = httpRequestUtils.getUpdatePackageRemoteVersion();
            this.AvailableVersionDate = httpRequestUtils.getUpdatePackageRemoteVersionDate();

            this.UrlSource = "exepopup";
        }

        /// <summary>
        /// Executes the download latest version command.
        /// </summary>
        private void ExecuteDownloadLatestVersion()
        {
            try
            {
                ProcessUtils.StartDownloadBrowser(Constants.UPGRADE_URL + "?src=" + this.UrlSource, Constants.FennoLinGotToWebsiteForUpgrade, true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Gets or sets the available version.
        /// </summary>
        /// <value>
        /// The available version.
        /// </value>
        public string AvailableVersion
        {
            get
            {
                return this._availableVersion;
            }

            set
            {
                this.SetProperty(ref this._availableVersion, value);
            }
        }

        /// <summary>
        /// Gets or sets the available version date.
        /// </summary>
        /// <value>
        /// The available version date.
        /// </value>
        public string AvailableVersionDate
        {
            get
            {
                return this._availableVersionDate;
            }

            set
            {
                this.SetProperty(ref this._availableVersionDate, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [show scan and clean complete message].
        /// </summary>
        /// <value>
        /// <c>true</c> if [show scan and clean complete message]; otherwise, <c>false</c>.
        /// </value>
        public bool ShowScanAndCleanCompleteMessage
        {
            get
            {
                return this._showScanAndCleanCompleteMessage;
            }

            set
            {
                this.SetProperty(ref this._showScanAndCleanCompleteMessage, value);
            }
        }

        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>
        /// The title.
        /// </value>
        public string Title
        {
            get
            {
                return this.title;
            }

            set
            {
                this.SetProperty(ref this.title, value);
            }
        }
    }
}
