/*
 * Repairs what a scan found: deletes the ticked junk files, removes the ticked registry entries
 * (after backing them up) and quarantines the ticked spyware, recording each in the clean history.
 * The result is the number of items fixed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Services.Models;
using Services.Reporsitories.Interfaces;

namespace Services.Interfaces
{
    public interface IErrorFixer : IObservable<ErrorFixProgressStatus>
    {
        Task<int> ErrorRepairStart(IEnumerable<ErrorModel> errors, ICleanHistroyRepository cleanHistory, CancellationToken cancellationToken);
    }
}
