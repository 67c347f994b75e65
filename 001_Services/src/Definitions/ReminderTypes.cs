/* The reminders the popup helper can switch off. */
namespace Services.Definitions
{
    public enum ReminderTypes
    {
        UnregisteredProduct
    }
}
