/* What the uninstall monitor does when a program leaves files behind. */
namespace Services.Definitions
{
    public enum MonitoringAction
    {
        ShowIncompleteUninstallNotification,
        CleanLeftOvers
    }
}
