/*
 * One row of a scan result that the user can tick for fixing: a junk file set, a registry entry,
 * a spyware file or a software update.
 */
namespace Services.Models
{
    public interface IErrorItem
    {
        string Category { get; }
        string RootCategory { get; }
        string Issue { get; }
        string Description { get; }
        bool ShouldFix { get; set; }
        /// <summary>Set by the fixer when the item could not be removed because it was in use.</summary>
        bool LockedOnClean { get; set; }
        ulong LargestFileSize { get; }
        /// <summary>Set by the fixer: how the last repair left the item.</summary>
        FixItemEntryState ItemState { get; set; }
        FixResult FixResult { get; set; }
    }
}
