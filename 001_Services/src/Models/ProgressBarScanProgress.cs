/*
 * The share of a scan engine's work done, 0-100, for the progress bar.
 */
namespace Services.Models
{
    public class ProgressBarScanProgress
    {
        public float ScanProgress { get; set; }
    }
}
