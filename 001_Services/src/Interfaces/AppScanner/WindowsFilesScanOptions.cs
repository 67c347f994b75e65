/*
 * The Windows junk-file options. Built with one value for all.
 */
namespace Services.Interfaces.AppScanner
{
    public class WindowsFilesScanOptions
    {
        public WindowsFilesScanOptions(bool enabled)
        {
            IsRecycleBinEnabled = enabled;
            IsTemporaryFilesEnabled = enabled;
            IsWindowsLogFilesEnabled = enabled;
            IsCheckDiskFilesEnabled = enabled;
            IsClipboardEnabled = enabled;
            IsMemoryDumpFilesEnabled = enabled;
            IsThumbnailCacheEnabled = enabled;
            IsApplicationCacheEnabled = enabled;
        }

        public bool IsRecycleBinEnabled { get; set; }
        public bool IsTemporaryFilesEnabled { get; set; }
        public bool IsWindowsLogFilesEnabled { get; set; }
        public bool IsCheckDiskFilesEnabled { get; set; }
        public bool IsClipboardEnabled { get; set; }
        public bool IsMemoryDumpFilesEnabled { get; set; }
        public bool IsThumbnailCacheEnabled { get; set; }
        public bool IsApplicationCacheEnabled { get; set; }
    }
}
