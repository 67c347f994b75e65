/*
 * A scan engine seen as a source of findings: each batch it finds is published as it comes, next
 * to its progress and live counters.
 */
using System;
using System.Collections.Generic;
using Services.Models;

namespace Services.Interfaces
{
    public interface IErrorSource : IDisposable, IObservable<IEnumerable<IFix>>, IObservable<ProgressBarScanProgress>, IObservable<LiveStatisticsScanProgressStatus>
    {
    }
}
