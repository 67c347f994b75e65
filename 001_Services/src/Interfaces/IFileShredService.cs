/*
 * Overwrites and deletes files and folders with the passes a ShredType names, reporting each file
 * to its subscribers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Services.Models.FileShred;

namespace Services.Interfaces
{
    public interface IFileShredService
    {
        IDisposable Subscribe(Action<FileShredProgressInfo> onFile);
        Task ShredAsync(IEnumerable<string> filesOrFolders, ulong totalFileCount, ShredType shredType, CancellationToken token);
    }
}
