/*
 * The scan options as the scan screens save them: each switch is a value named after its property
 * under the product's registry key ("1" on, "0" off). A switch never saved takes its recommended
 * setting: everything but the user's own histories, passwords, sessions, clipboard and recent
 * documents is recommended.
 */
using System;
using System.Linq;
using Services.Interfaces;
using Services.Interfaces.AppScanner;

namespace Services.Settings
{
    public class ScannerSettings : IScannerSettings
    {
        static readonly string[] OffForSafety = { "SavedPasswords", "DownloadHistory", "URLHistory", "InternetHistory", "HistoryData", "SessionData", "RecentlyTypedURLs", "Clipboard", "RecentDocuments" };

        private readonly ILog _logger;

        public ScannerSettings(ILog logger)
        {
            _logger = logger;
            RegistryErrors = new RegistryScanSections(true);
            WindowsExplorer = new WindowsExplorerScanOptions(true);
            WindowsFiles = new WindowsFilesScanOptions(true);
            InternetExplorer = new InternetExplorerScanOptions(true);
            Chrome = new ChromeScanOptions(true);
            Edge = new EdgeScanOptions(true);
            Firefox = new FirefoxScanOptions(true);
            Opera = new OperaScanOptions(true);
            SoftwareUpdates = new SoftwareUpdatesScanOptions(true);
            progressStatus = new ScanProgressStatus { liveStatistics = new UsageStatisticsUtils(logger) };
            ApplyRecommended(this);
        }

        public RegistryScanSections RegistryErrors { get; set; }
        public WindowsExplorerScanOptions WindowsExplorer { get; set; }
        public WindowsFilesScanOptions WindowsFiles { get; set; }
        public InternetExplorerScanOptions InternetExplorer { get; set; }
        public ChromeScanOptions Chrome { get; set; }
        public EdgeScanOptions Edge { get; set; }
        public FirefoxScanOptions Firefox { get; set; }
        public OperaScanOptions Opera { get; set; }
        public SoftwareUpdatesScanOptions SoftwareUpdates { get; set; }
        public ScanProgressStatus progressStatus { get; set; }

        /// <summary>Whether a switch is on when the user has not chosen.</summary>
        public static bool Recommended(string key)
        {
            return !string.IsNullOrEmpty(key) && !OffForSafety.Any(k => key.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>Sets every switch of every area to its recommended value.</summary>
        public static void ApplyRecommended(IScannerSettings settings)
        {
            foreach (var area in Areas(settings))
                foreach (var p in Switches(area))
                    p.SetValue(area, Recommended(p.Name));
        }

        /// <summary>Reads the saved selection; a switch with no saved value takes its recommended value.</summary>
        public void Load()
        {
            try
            {
                foreach (var area in Areas(this))
                    foreach (var p in Switches(area))
                        p.SetValue(area, ProductKey.ToBool(ProductKey.Read(p.Name), Recommended(p.Name)));
            }
            catch (Exception ex)
            {
                _logger?.Error("[Scan settings] load", ex);
            }
        }

        static object[] Areas(IScannerSettings s)
        {
            return new object[] { s.RegistryErrors, s.WindowsExplorer, s.WindowsFiles, s.InternetExplorer, s.Chrome, s.Edge, s.Firefox, s.Opera, s.SoftwareUpdates }
                .Where(a => a != null).ToArray();
        }

        static System.Reflection.PropertyInfo[] Switches(object area)
        {
            return area.GetType().GetProperties().Where(p => p.PropertyType == typeof(bool) && p.CanWrite).ToArray();
        }
    }
}
