/* The duplicate finder: scans folders for copies of the same file, reporting the copies as it
   finds them, and moves chosen files to the Recycle Bin. */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Services.DuplicateFileScan;
using Services.Utilss;

namespace Services.Interfaces.DuplicateFinder
{
    public interface IDuplicateFileScanService
    {
        event EventHandler<DuplicateFileScanProgessEventArgs> DuplicateFileScanProgressUpdated;
        Task Scan(List<string> roots, DuplicateScanOptions options, CancellationToken token);
        Task Clean(List<FindDataInfo> files, CancellationToken token);
    }
}
