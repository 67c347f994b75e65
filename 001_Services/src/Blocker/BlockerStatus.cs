/* Whether the service's blocker is looking (its heartbeat is fresh), and turning the blocker on. */
using System;
using System.IO;

namespace Services.Blocker
{
    public static class BlockerStatus
    {
        public static bool Running(string root)
        {
            var file = new BlockerStore(root).HeartbeatFile;
            return File.Exists(file) && DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < TimeSpan.FromMinutes(1);
        }

        public static void TurnOn()
        {
            var store = new BlockerStore();
            var settings = store.LoadSettings();
            settings.Enabled = true;
            store.SaveSettings(settings);
        }
    }
}
