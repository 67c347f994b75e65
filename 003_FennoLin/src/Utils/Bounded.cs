/*
 * Runs a slow read with a time limit: the work runs on the thread pool and the caller waits for it
 * at most the given time (or until the token is cancelled). A late result is dropped and the
 * fallback returned; an exception of the work reaches the caller as itself.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace FennoLin.Utils
{
    public static class Bounded
    {
        public static T Run<T>(Func<T> work, TimeSpan limit, CancellationToken token, T fallback, string what)
        {
            var task = Task.Run(work);
            bool done;
            try
            {
                done = task.Wait((int)Math.Min(int.MaxValue, limit.TotalMilliseconds), token);
            }
            catch (OperationCanceledException)
            {
                done = false;
            }
            catch (AggregateException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException ?? e).Throw();
                throw;
            }
            if (done) return task.Result;
            // The work goes on unobserved; its late exception must not surface elsewhere.
            task.ContinueWith(t => { var _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
            try { new Services.Infrastructure.LoggerNLog().Info("[Bounded] " + what + ": gave up after " + limit.TotalSeconds + " s"); } catch (Exception) { }
            return fallback;
        }
    }
}
