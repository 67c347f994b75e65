/* Startup entries the Windows service removes for an app running without administrator rights. */
using Services.Models;
using Services.Persistence;

namespace Services.Admin
{
    public static class PersistenceViaService
    {
        public static bool ServiceCanRemove(PersistenceItem item)
        {
            return AdminServiceHost.CanDoFor(AdminServiceHost.RemovePersistence, item);
        }

        /// <summary>The service's outcome; null when it did not answer.</summary>
        public static FixResult Remove(PersistenceItem item)
        {
            return SpywareViaService.Outcome(AdminServiceHost.Ask(AdminServiceHost.RemovePersistence, item));
        }
    }
}
