/*
 * Progress of a spyware scan: the file just checked, whether reading it failed, and the share of
 * the targets done (0-100).
 */
namespace Services.Models.Antispyware
{
    public class FileSpywareScanProgressStatus
    {
        public string FilePath { get; set; }
        public bool IsError { get; set; }
        public float ScanProgress { get; set; }
    }
}
