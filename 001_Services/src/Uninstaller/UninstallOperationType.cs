/*
 * Full uninstall removes the leftovers itself (and offers a forced removal when the uninstaller fails); the default uninstaller only runs the program's own.
 */
namespace Services.Uninstaller
{
    public enum UninstallOperationType
    {
        FullUninstall,
        DefaultUninstller
    }
}
