/*
 * An installed program with a newer version available: its package id, name, installed and
 * available versions, and the state the update screens show for it.
 */
namespace Services.Models
{
    public class SoftwareUpdate
    {
        /// <summary>A program that updates itself; Key names its own updater.</summary>
        public class SelfUpdater
        {
            public string Key { get; set; }
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string AvailableVersion { get; set; }
        public SelfUpdater SelfUpdate { get; set; }
        public bool IsSelected { get; set; }
        public bool IsIgnored { get; set; }
        public bool IsUpdating { get; set; }
        public string Status { get; set; }
    }
}
