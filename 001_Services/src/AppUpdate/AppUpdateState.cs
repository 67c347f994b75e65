/*
 * A state of the program update as AppUpdateService publishes it. Every state can start a new
 * check; the available state can also start the download.
 */
using System;

namespace Services.AppUpdate
{
    public class AppUpdateState
    {
        protected readonly AppUpdateService Service;

        public AppUpdateState(AppUpdateService service, AppUpdateStateCode code)
        {
            Service = service;
            Code = code;
        }

        public AppUpdateStateCode Code { get; private set; }

        public void CheckForNewVersion()
        {
            Service.CheckForNewVersion();
        }
    }

    public class AppUpdateAvailableState : AppUpdateState
    {
        public AppUpdateAvailableState(AppUpdateService service, Version latestVersion)
            : base(service, AppUpdateStateCode.UpdateAvailable)
        {
            LatestVersion = latestVersion;
        }

        public Version LatestVersion { get; private set; }

        public void Download()
        {
            Service.Download(LatestVersion);
        }
    }
}
