/*
 * The scan of the user's custom locations; findings and progress come through
 * SimpleFileScanProgressUpdated, one event per location.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Services.Interfaces.Antispyware;

namespace Services.SimpleFileScanner
{
    public interface ISimpleFileScannerService
    {
        event EventHandler<SimpleFileScanProgressEventArgs> SimpleFileScanProgressUpdated;
        Task Scan(List<SimpleFileScanRule> rules, CancellationToken cancellationToken);
    }
}
