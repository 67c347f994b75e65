/*
 * While the app starts, the service holds back the alert popups of its protection hosts (each one
 * opens another DraleRel.exe) for a short while, so an alert does not land in the middle of the
 * start; a held alert opens when the hold ends. Begin is the app's side and tells the service over
 * the admin contract, off the starting thread; HoldAlerts and Left are the service's side.
 */
using System;
using System.Threading;

namespace Services.Admin
{
    public static class StartupHold
    {
        public static readonly TimeSpan Length = TimeSpan.FromSeconds(60);

        private static long _untilTicks;

        public static void Begin()
        {
            ThreadPool.QueueUserWorkItem(_ => AdminServiceHost.Call(new AdminServiceHost.Request { Op = AdminServiceHost.Hold }));
        }

        internal static void HoldAlerts()
        {
            Interlocked.Exchange(ref _untilTicks, (DateTime.UtcNow + Length).Ticks);
        }

        /// <summary>How long alerts are still held; zero when they are not.</summary>
        public static TimeSpan Left
        {
            get
            {
                var left = new DateTime(Interlocked.Read(ref _untilTicks), DateTimeKind.Utc) - DateTime.UtcNow;
                return left > TimeSpan.Zero ? left : TimeSpan.Zero;
            }
        }
    }
}
