/*
 * The scan's shared state: one set of scanner settings that the scan screen and every engine read.
 */
using Services.Interfaces;
using Services.Settings;

namespace Services.Scanning
{
    public class ScanningService : IScanningService
    {
        public ScanningService(ILog logger)
        {
            Settings = new ScannerSettings(logger);
        }

        public IScannerSettings Settings { get; }
    }
}
