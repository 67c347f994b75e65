/*
 * A software update as a result row.
 */
namespace Services.Models
{
    public class UpdateItem : IErrorItem
    {
        public string Category { get; set; }
        public string RootCategory { get; set; }
        public string Issue { get; set; }
        public string Description { get; set; }
        public bool ShouldFix { get; set; }
        public bool LockedOnClean { get; set; }
        public FixItemEntryState ItemState { get; set; }
        public FixResult FixResult { get; set; }
        public ulong LargestFileSize => 0;
        public SoftwareUpdate Update { get; set; }
    }
}
