/*
 * A spyware finding as the result lists and the fixer see it.
 */
using Services.Interfaces.Antispyware;
using Services.Models;

namespace Services.Utils
{
    public class FileSpywareErrorItem : IErrorItem
    {
        public FileSpywareErrorItem(FileSpyware fileSpyware)
        {
            FileSpyware = fileSpyware;
            ShouldFix = fileSpyware == null || !fileSpyware.StartsUnticked;
        }

        public FileSpyware FileSpyware { get; }
        public string Path => FileSpyware?.Path;
        public ulong Size => FileSpyware == null || FileSpyware.Size < 0 ? 0 : (ulong)FileSpyware.Size;
        public string Category { get; set; } = "Spyware";
        public string RootCategory { get; set; } = "Spyware";
        public string Issue => FileSpyware?.Name;
        public string Description => Path;
        public bool ShouldFix { get; set; }
        public bool LockedOnClean { get; set; }
        public FixItemEntryState ItemState { get; set; }
        public FixResult FixResult { get; set; }
        public ulong LargestFileSize => Size;
    }
}
