/* Where a startup entry comes from: a registry run key or a startup folder. */
namespace Services.Definitions
{
    public enum StartupItemTypes
    {
        Registry,
        StartupPath
    }
}
