/* How a security check finding is repaired: by the fix itself, by turning a firewall profile on, or only in Windows Security. */
namespace Services.SecurityChecks
{
    public enum SecurityRepair
    {
        Fix,
        EnableFirewall,
        OpenSettings
    }
}
