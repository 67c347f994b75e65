/*
 * Fire-and-forget for tasks: a failure is written to the log instead of being lost or raised on the
 * finalizer thread.
 */
using System;
using System.Threading.Tasks;
using Services.Infrastructure;
using Services.Interfaces;

namespace Services.Utils
{
    public static class TaskExt
    {
        private static readonly Lazy<ILog> Log = new Lazy<ILog>(() => new LoggerNLog());

        public static void Forget(this Task task, string what)
        {
            if (task == null)
                return;
            task.ContinueWith(t =>
            {
                try { Log.Value.Error("[" + what + "] failed", t.Exception.GetBaseException()); }
                catch (Exception) { }
            }, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
        }
    }
}
