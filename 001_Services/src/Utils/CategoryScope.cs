/*
 * One scan category under the watchdog: a token that ends with the scan or at the category's hard
 * limit, the work's fixes, and how the category ended. A category cut off at its hard limit is
 * abandoned: the scan goes on, and whatever the work still commits later is dropped.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Services.Interfaces;

namespace Services.Utils
{
    public class CategoryScope : IDisposable
    {
        private readonly CancellationTokenSource _source;
        private readonly CancellationToken _outer;
        private readonly Action<CategoryScope> _closed;
        private readonly object _gate = new object();
        private Task _work;
        private bool _disposed;

        /// <summary>Whether the watch over the work was given up.</summary>
        public class WatchState
        {
            public bool Abandoned { get; internal set; }
        }

        internal CategoryScope(string key, CancellationToken outer, ScanLimit limit, Action<CategoryScope> closed)
        {
            Key = key;
            Limit = limit;
            _outer = outer;
            _closed = closed;
            _source = CancellationTokenSource.CreateLinkedTokenSource(outer);
            if (limit != null && limit.Hard > TimeSpan.Zero && limit.Hard < TimeSpan.FromMilliseconds(int.MaxValue))
                _source.CancelAfter(limit.Hard);
        }

        /// <summary>A scope outside the watchdog, limited to timeoutMs milliseconds.</summary>
        public static CategoryScope Create(CancellationToken outer, int timeoutMs)
        {
            var t = TimeSpan.FromMilliseconds(timeoutMs);
            return new CategoryScope(null, outer, new ScanLimit(t, t), null);
        }

        public string Key { get; }
        public ScanLimit Limit { get; }
        public CancellationToken Token => _source.Token;
        public bool HitHardLimit => _source.IsCancellationRequested && !_outer.IsCancellationRequested;
        public WatchState Watch { get; } = new WatchState();
        public List<IFix> Fixes { get; } = new List<IFix>();
        public string FailedReason { get; private set; }
        public DateTime StartedUtc { get; } = DateTime.UtcNow;

        /// <summary>True while the work this scope gave up on is still running.</summary>
        public bool Stalled => Watch.Abandoned && _work != null && !_work.IsCompleted;

        public void Failed(string reason)
        {
            FailedReason = reason ?? "failed";
        }

        /// <summary>
        /// Waits for the work, but no longer than the scope's token allows: when the token ends
        /// first the watch is abandoned and the wait ends with an OperationCanceledException.
        /// </summary>
        public async Task Await(Task work)
        {
            _work = work;
            var stop = new TaskCompletionSource<bool>();
            using (Token.Register(() => stop.TrySetResult(true)))
            {
                if (await Task.WhenAny(work, stop.Task).ConfigureAwait(false) != work)
                {
                    Abandon();
                    throw new ScanCategoryCancellationException("Scan category " + (Key ?? "") + " stopped: " + (HitHardLimit ? "time limit " + Limit : "cancelled"));
                }
            }
            await work.ConfigureAwait(false);
        }

        public async Task<T> RunBounded<T>(Func<CancellationToken, T> work)
        {
            var task = Task.Run(() => work(Token));
            await Await(task).ConfigureAwait(false);
            return task.Result;
        }

        public async Task<T> RunBounded<T>(Func<CategoryScope, Task<T>> work)
        {
            var task = Task.Run(() => work(this));
            await Await(task).ConfigureAwait(false);
            return task.Result;
        }

        /// <summary>Applies the work's results unless the watch was already given up.</summary>
        public void Commit(Action apply)
        {
            lock (_gate)
            {
                if (Watch.Abandoned)
                    return;
                apply();
            }
        }

        internal void Abandon()
        {
            lock (_gate)
                Watch.Abandoned = true;
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _closed?.Invoke(this);
            _source.Dispose();
        }
    }
}
