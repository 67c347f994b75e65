/*
 * The progress a scan carries between its engines: the errors found and the progress so far, and
 * the live statistics the engines count into.
 */
namespace Services.Interfaces.AppScanner
{
    public class ScanProgressStatus
    {
        public UsageStatisticsUtils liveStatistics { get; set; }

        public uint ErrorCount { get; set; }
        public uint ScanProgress { get; set; }
    }
}
