/*
 * The download of a newer version: fetches its installer and starts it. A failure is published
 * as the Error state rather than thrown, so a silent run goes on to exit.
 */
using System;
using System.Diagnostics;

namespace Services.AppUpdate
{
    public class AppUpdateDownloadState : AppUpdateState
    {
        private readonly AppUpdateEngine _engine;
        private readonly Version _version;

        public AppUpdateDownloadState(AppUpdateService service, AppUpdateEngine engine, Version version)
            : base(service, AppUpdateStateCode.Downloading)
        {
            _engine = engine;
            _version = version;
        }

        public void DownloadAndInstallUpdate()
        {
            try
            {
                var installer = _engine.DownloadInstaller(_version);
                UpdateDecision.Log(null, "installer for " + _version + " downloaded, starting it");
                Process.Start(new ProcessStartInfo(installer, _engine.InstallerArguments ?? "") { UseShellExecute = true });
            }
            catch (Exception e)
            {
                UpdateDecision.Log(null, "update to " + _version + " failed: " + e.Message);
                Service.Publish(new AppUpdateState(Service, AppUpdateStateCode.Error));
            }
        }
    }
}
