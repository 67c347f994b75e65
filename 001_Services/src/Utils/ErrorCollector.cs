/*
 * Commits what a scan collected: builds the error list from the fixes found so far and hands it to
 * the caller's callback on the thread the caller chooses, waiting at most a time budget. When the
 * budget runs out (or the scan is cancelled) the list is still returned, marked incomplete with the
 * scan categories that had not finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Services.Interfaces;
using Services.Models;

namespace Services.Utils
{
    public class ErrorCollector
    {
        private readonly Func<IEnumerable<IFix>> _fixes;
        private readonly Func<IEnumerable<string>> _unfinished;

        public ErrorCollector(Func<IEnumerable<IFix>> fixes, Func<IEnumerable<string>> unfinished)
        {
            _fixes = fixes;
            _unfinished = unfinished;
        }

        public ErrorList TryCommitDirect(Func<Action, Task> onThread, Action<ErrorList> onCommitted, CancellationToken token, int timeoutMs)
        {
            var list = new ErrorList(ErrorModel.Create((_fixes() ?? Enumerable.Empty<IFix>()).ToList()));
            bool done;
            try
            {
                done = onThread(() => onCommitted(list)).Wait(timeoutMs, token);
            }
            catch (OperationCanceledException)
            {
                done = false;
            }
            if (!done)
            {
                list.IsComplete = false;
                list.Incomplete.AddRange(_unfinished() ?? Enumerable.Empty<string>());
            }
            return list;
        }
    }
}
