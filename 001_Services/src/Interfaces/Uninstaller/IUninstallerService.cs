/*
 * Lists the installed programs and store apps, runs their uninstall, modify or repair commands,
 * removes a program's entry by force, and starts or stops the service that watches for removals.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using Services.Interfaces;
using Services.Model.Uninstaller;
using Services.Uninstaller;

namespace Services.Interfaces.Uninstaller
{
    public interface IUninstallerService
    {
        event EventHandler<UninstallAppsProgressUpdatedEventArgs> UninstallAppsProgressUpdated;

        List<InstalledAppModel> GetInstalledApps();
        List<InstalledAppModel> GetInstalledMetroApps();
        ImageSource GetApplicationIcon(string path);
        Task UninstallApps(List<InstalledAppModel> apps, Operation operation, UninstallOperationType operationType, CancellationToken token, ILog logger, IApplicationSettings settings, Func<bool> askForceRemoval);
        bool Uninstall(string installPath, string uninstallPath, string name);
        bool GetAppModuleFromUninstaller(InstalledAppModel app, string name);
        void StartUninstallerService();
        void StopUninstallerService();
    }
}
