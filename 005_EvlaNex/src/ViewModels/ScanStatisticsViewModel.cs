/*
 * Takes a one-time snapshot of the last scan's time and findings from UsageStatisticsUtils at
 * construction. The properties are set only here and raise no change notifications, so a new scan
 * shows up only in a new instance.
 */
using Services;
using Services.Definitions;
using Services.Interfaces;
using System;

namespace EvlaNex.ViewModels
{
    class ScanStatisticsViewModel 
    {
        public DateTime? LastScanTime
        {
            get;
            private set;
        }

        public int SpywareCount
        {
            get;
            private set;
        }

        public int TrackingCookieCount
        {
            get;
            private set;
        }

        public int RegistryErrorCount
        {
            get;
            private set;
        }

        public ulong WindowsBloatwareSize
        {
            get;
            private set;
        }

        public bool HasData 
        {
            get
            {
                // Requires a recorded scan time and a nonzero total. No scan at all, or a scan
                // that found nothing, gives false; a scan with 3 registry errors gives true.
                return LastScanTime.HasValue && (SpywareCount + TrackingCookieCount + RegistryErrorCount + (long)WindowsBloatwareSize) != 0;
            }
        }

        public ScanStatisticsViewModel(ILog logger)
        {
            var statistics = new UsageStatisticsUtils(logger);

            LastScanTime = statistics.getLastScanTime();

            // Unlike the repair snapshot, this one reads the found count by the ErrorTypes value
            // itself rather than its name.
            SpywareCount = statistics.GetErrorItemCounter(ErrorTypes.ThreatsFound);

            TrackingCookieCount = statistics.GetTrackingCookiesErrors();

            RegistryErrorCount = statistics.GetRegistryErrors();

            WindowsBloatwareSize = statistics.GetWindowsBloatWareFileSizeScanned();
        }
    }
}
