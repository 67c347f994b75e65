/* The kinds of system item listed in the system report and the services tool. */
namespace Services.Definitions
{
    public enum SystemItemType
    {
        ScheduledTask,
        Service
    }
}
