/*
 * Finds the junk files the file rules name. One scanner runs one scan.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Services.Models;
using Services.Utils;

namespace Services.Interfaces
{
    public interface IFileScanner : IErrorSource, IObservable<FileScanProgressStatus>
    {
        Task<List<FileFix>> Scan(IScannerSettings settings, List<FileScanRule> rules, CancellationToken cancellationToken);

        /// <summary>The files read by the last scan.</summary>
        uint TotalFilesScanned { get; }
    }
}
