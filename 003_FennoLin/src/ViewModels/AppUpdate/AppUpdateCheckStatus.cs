/* The simplified state of the application update check that the update page binds to. */
namespace FennoLin.ViewModels.AppUpdate
{
    public enum AppUpdateCheckStatus
    {
        Checking,
        AlreadyUptodate,
        NewVersionAvailable,
        Downloading,
        Error
    }
}
