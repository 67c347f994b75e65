/* One trace a footprint rule found: a folder, a file, a registry key or a startup entry. */
using Services.Persistence;

namespace Services.Footprints
{
    public class FootprintHit
    {
        /// <summary>"folder", "file", "registry" or "startup".</summary>
        public string Kind { get; set; }
        public string Path { get; set; }
        /// <summary>The startup entry, for a "startup" hit.</summary>
        public PersistenceItem Item { get; set; }
    }
}
