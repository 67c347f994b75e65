/*
 * Spyware traces the app may not change by itself: machine-wide network settings (and, through
 * PersistenceViaService, startup entries) are fixed by the Windows service when the app runs
 * without administrator rights.
 */
using Services.Models;
using Services.NetworkSettings;
using Services.Persistence;

namespace Services.Admin
{
    public static class SpywareViaService
    {
        public static bool ServiceUp()
        {
            return AdminServiceHost.Up();
        }

        /// <summary>A trace needs administrator rights when it is machine-wide and the service cannot take it.</summary>
        public static bool NeedsAdmin(object data, bool serviceUp)
        {
            var p = data as PersistenceItem;
            if (p != null) return p.MachineWide && !(serviceUp && PersistenceViaService.ServiceCanRemove(p));
            var n = data as NetFinding;
            if (n != null) return n.MachineWide && !(serviceUp && ServiceCanFix(n));
            return false;
        }

        public static bool ServiceCanFix(NetFinding finding)
        {
            return AdminServiceHost.CanDoFor(AdminServiceHost.FixNetSetting, finding);
        }

        /// <summary>The service's outcome; null when it did not answer.</summary>
        public static FixResult Fix(NetFinding finding)
        {
            return Outcome(AdminServiceHost.Ask(AdminServiceHost.FixNetSetting, finding));
        }

        internal static FixResult Outcome(AdminServiceHost.Reply reply)
        {
            if (reply == null) return null;
            return reply.Ok ? FixResult.Ok() : FixResult.Not(CleanSkipReason.Refused, reply.Error);
        }
    }
}
