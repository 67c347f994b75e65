/*
 * A junk-file finding as a scan produces it: the files of one rule in one folder (or one file), with
 * their count and total size. ErrorModel.Create turns it into a FileErrorItem for the results.
 */
using System.Collections.Generic;
using Services.Models;
using Services.Definitions;
using Services.Interfaces;

namespace Services.Utils
{
    public class FileFix : IFix
    {
        public FileFix(ErrorTypes errorType, string fileName, string folderName, string category, string description, uint filesNumber, ulong fileSize, bool includeSubFolders)
        {
            ErrorType = errorType;
            FileName = fileName;
            FolderName = folderName;
            Category = category;
            ErrDescription = description;
            nFilesNumber = filesNumber;
            nFileSize = fileSize;
            IncludeSubFolders = includeSubFolders;
            RootCategory = ErrorModel.RootCategoryOf(errorType);
        }

        public ErrorTypes ErrorType { get; }
        public FixTypes FixType => FixTypes.File;
        public string FileName { get; }
        public string FolderName { get; }
        public string Category { get; set; }
        public string RootCategory { get; set; }
        public string ErrDescription { get; set; }
        public uint nFilesNumber { get; set; }
        public ulong nFileSize { get; set; }
        public bool IncludeSubFolders { get; }
        /// <summary>The full paths found, when the fix covers several files of a folder.</summary>
        public List<string> Paths { get; } = new List<string>();
    }
}
