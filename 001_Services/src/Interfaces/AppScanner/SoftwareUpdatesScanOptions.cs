/*
 * The software-updates check option.
 */
namespace Services.Interfaces.AppScanner
{
    public class SoftwareUpdatesScanOptions
    {
        public SoftwareUpdatesScanOptions(bool enabled)
        {
            IsSoftwareUpdatesScanEnabled = enabled;
        }

        public bool IsSoftwareUpdatesScanEnabled { get; set; }
    }
}
