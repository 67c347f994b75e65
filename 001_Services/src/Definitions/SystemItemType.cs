/* The kinds of system item listed in the system report and the services tool: Run and RunOnce
   values of the user (HKCU) and the machine (HKLM), Startup-folder files, services and tasks. */
namespace Services.Definitions
{
    public enum SystemItemType
    {
        ScheduledTask,
        Service,
        RegistryStartupHKCU,
        RegistryStartupHKLM,
        RegistryRunOnceHKCU,
        RegistryRunOnceHKLM,
        StartupFolderItem
    }
}
