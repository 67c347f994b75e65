/* What makes two files copies of each other in the duplicate scan (same size, same content hash,
   and the same name unless IgnoreName), and the size limits, applied only when switched on. */
namespace Services.DuplicateFileScan
{
    public class DuplicateScanOptions
    {
        public bool MatchSize { get; set; }
        public bool MatchHash { get; set; }
        public bool IgnoreName { get; set; }
        public bool IgnoreBelow { get; set; }
        public int IgnoreBelowMB { get; set; }
        public bool IgnoreAbove { get; set; }
        public int IgnoreAboceMB { get; set; }
    }
}
