/*
 * A junk-file finding as the result lists and the fixer see it: a folder and file name (a file, or
 * a folder with a pattern), its file count and size, and the files that were locked when cleaning.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Services.Models
{
    public class FileErrorItem : IErrorItem
    {
        public int ErrorId { get; set; }
        public string Category { get; set; }
        public string RootCategory { get; set; }
        public string Issue { get; set; }
        public string Description { get; set; }
        public string FileName { get; set; }
        public string FolderName { get; set; }
        public string Files { get; set; }
        public long FileCount { get; set; }
        public ulong TotalSize { get; set; }
        public bool IncludeSubFolders { get; set; }
        public bool ShouldFix { get; set; }
        [JsonIgnore]
        public bool LockedOnClean { get; set; }
        [JsonIgnore]
        public FixItemEntryState ItemState { get; set; }
        [JsonIgnore]
        public FixResult FixResult { get; set; }
        /// <summary>The files of this item that were in use when it was cleaned.</summary>
        [JsonIgnore]
        public List<FileInfo> LockedFiles { get; } = new List<FileInfo>();
        /// <summary>The files the scan found for this item; empty when FolderName and FileName name them.</summary>
        public List<string> Paths { get; } = new List<string>();
        public ulong LargestFileSize => TotalSize;
    }
}
