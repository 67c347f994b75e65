/*
 * Progress of a junk-file scan: the file being read, the files read so far, the errors found and
 * their total size in megabytes.
 */
namespace Services.Models
{
    public class FileScanProgressStatus
    {
        public string CurrentFile { get; set; }
        public string CurrentlyScannedCategory { get; set; }
        public uint ScannedFilesCount { get; set; }
        public uint ErrorsCount { get; set; }
        public double TotalFileSize { get; set; }
    }
}
