/*
 * A registry finding as the result lists and the fixer see it.
 */
using Services.Models;

namespace Services.Utils
{
    public class RegistryErrorItem : IErrorItem
    {
        public string Key { get; set; }
        /// <summary>The value at fault; empty when the whole key is.</summary>
        public string Value { get; set; }
        public string Category { get; set; }
        public string RootCategory { get; set; }
        public string Issue { get; set; }
        public string Description { get; set; }
        public bool ShouldFix { get; set; }
        public bool LockedOnClean { get; set; }
        public FixItemEntryState ItemState { get; set; }
        public FixResult FixResult { get; set; }
        public ulong LargestFileSize => 0;
    }
}
