/* The places of the main window the shell can show; the new UI checks it is still on one before updating it late. */
namespace Services
{
    public enum AppLocations
    {
        HOME,
        SCAN,
        OPTIMIZE,
        SECURE,
        TOOLS,
        OPTIONS
    }
}
