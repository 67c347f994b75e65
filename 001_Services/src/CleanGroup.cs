/* The section of the scan's manual selection a clean item is listed under. */
namespace Services
{
    public enum CleanGroup
    {
        Windows,
        Browsers,
        Applications
    }
}
