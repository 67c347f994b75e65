/*
 * The end of a shred run: the files that failed and how many files the run covered.
 */
using System.Collections.Generic;

namespace Services.Models.FileShred
{
    public class FileShredResult
    {
        public FileShredResult(List<FileShredInfo> errors, ulong totalShredFileCount)
        {
            Errors = errors ?? new List<FileShredInfo>();
            TotalShredFileCount = totalShredFileCount;
        }

        public List<FileShredInfo> Errors { get; }
        public ulong TotalShredFileCount { get; }
        public ulong ShreddedFileCount => TotalShredFileCount > (ulong)Errors.Count ? TotalShredFileCount - (ulong)Errors.Count : 0;
    }
}
