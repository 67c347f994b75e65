/*
 * One file the shredder has finished with: which file, its place in the run, and how it ended.
 */
namespace Services.Models.FileShred
{
    public class FileShredProgressInfo
    {
        public string CurrentFile { get; set; }
        /// <summary>1-based.</summary>
        public ulong ShredFileIndex { get; set; }
        public ulong TotalShredFileCount { get; set; }
        public FileShredStatus Status { get; set; }
    }
}
