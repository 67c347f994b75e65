/*
 * Takes a one-time snapshot of the cleaned-item totals from UsageStatisticsUtils when constructed.
 * The properties have private setters and raise no change notifications, so cleaning done later
 * appears only in a new instance.
 */
using Services;
using Services.Definitions;
using Services.Interfaces;

namespace EvlaNex.ViewModels
{
    class RepairStatisticsViewModel
    {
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
                // Adds the three counts to the size widened to long. All zeros gives false, while
                // two cleaned cookies alone give true.
                return ((SpywareCount + TrackingCookieCount + RegistryErrorCount) + (long)WindowsBloatwareSize) != 0;
            }
        }

        public RepairStatisticsViewModel(ILog logger)
        {
            var statistics = new UsageStatisticsUtils(logger);

            // The spyware total is looked up by the name of ErrorTypes.ThreatsFound; the other
            // totals come from dedicated getters.
            SpywareCount = statistics.getCleanedItemCounter(ErrorTypes.ThreatsFound.ToString());

            TrackingCookieCount = statistics.GetTrackingCookiesErrorsCleaned();

            RegistryErrorCount = statistics.GetRegistryErrorsCleaned();

            WindowsBloatwareSize = statistics.GetWindowsBloatWareFileSizeRepaired();
        }
    }
}
