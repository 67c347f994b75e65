/* The kinds of system item listed in the system report. */
namespace Services.Definitions
{
    public enum SystemItemType
    {
        ScheduledTask
    }
}
