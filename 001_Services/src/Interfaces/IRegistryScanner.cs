/*
 * Walks the keys the registry rules name and reports the invalid entries. One scanner runs one scan.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Services.AppScanner;
using Services.Models;

namespace Services.Interfaces
{
    public interface IRegistryScanner : IErrorSource, IObservable<RegistryScanProgressStatus>
    {
        Task<IEnumerable<RegistryFix>> Scan(IScannerSettings settings, List<RegistryScanRule> rules, CancellationToken cancellationToken);
    }
}
