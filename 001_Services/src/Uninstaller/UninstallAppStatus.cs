/*
 * The states of one program in an uninstall run, as the progress event reports them and the list rows show them.
 */
namespace Services.Uninstaller
{
    public enum UninstallAppStatus
    {
        Uninstalled,
        WaitingToUninstall,
        Uninstalling,
        UninstallingFailed,
        UninstalledTimeout,
        Cleaning,
        CleaningFile,
        Success,
        Fail,
        Other,
        StandBy
    }
}
