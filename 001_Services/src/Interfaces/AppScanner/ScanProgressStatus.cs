/*
 * The progress a scan carries between its engines: the errors found and the progress so far.
 */
namespace Services.Interfaces.AppScanner
{
    public class ScanProgressStatus
    {
        public uint ErrorCount { get; set; }
        public uint ScanProgress { get; set; }
    }
}
