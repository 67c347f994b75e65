/*
 * One spyware scan over the target paths of its settings. Each match is published as it is found,
 * and each file checked as a progress status; Scan blocks until the walk is done.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Services.Models.Antispyware;

namespace Services.Interfaces.Antispyware
{
    public interface IFileSpywareScanner : IObservable<FileSpyware>, IObservable<FileSpywareScanProgressStatus>
    {
        /// <summary>Walks the targets; a single-folder (context menu) scan also walks every subfolder of that folder.</summary>
        List<FileSpyware> Scan(CancellationToken cancellationToken, bool singleFolder);
    }

    public interface IFileSpywareScannerFactory
    {
        IFileSpywareScanner Create(FileSpywareScanSettings settings);
    }
}
