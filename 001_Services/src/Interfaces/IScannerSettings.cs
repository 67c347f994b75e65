/*
 * The scan options: one object of bool switches per area, and the progress the scan shares between
 * its engines. Load reads the saved selection.
 */
using Services.Interfaces.AppScanner;

namespace Services.Interfaces
{
    public interface IScannerSettings
    {
        RegistryScanSections RegistryErrors { get; }
        WindowsExplorerScanOptions WindowsExplorer { get; }
        WindowsFilesScanOptions WindowsFiles { get; }
        InternetExplorerScanOptions InternetExplorer { get; }
        ChromeScanOptions Chrome { get; }
        EdgeScanOptions Edge { get; }
        FirefoxScanOptions Firefox { get; }
        OperaScanOptions Opera { get; }
        SoftwareUpdatesScanOptions SoftwareUpdates { get; }
        ScanProgressStatus progressStatus { get; }
        void Load();
    }
}
