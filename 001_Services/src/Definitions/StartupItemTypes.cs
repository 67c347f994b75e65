/* Where a startup entry comes from: a registry run key, a startup folder, a scheduled task run at
   logon, or a browser's extension list. */
namespace Services.Definitions
{
    public enum StartupItemTypes
    {
        Registry,
        StartupPath,
        ScheduledTask,
        BrowserExtension
    }
}
