/* What a piece of unwanted software leaves behind: folder and file names below the usual program and data folders, registry keys, and words that name its startup entries. */
using System.Collections.Generic;

namespace Services.Footprints
{
    public class FootprintRule
    {
        public string ThreatName { get; set; }
        /// <summary>Folders, relative to each of the inputs' roots.</summary>
        public List<string> Folders { get; set; } = new List<string>();
        /// <summary>Files, relative to each of the inputs' roots.</summary>
        public List<string> Files { get; set; } = new List<string>();
        /// <summary>Full registry key paths ("HKEY_CURRENT_USER\Software\...").</summary>
        public List<string> RegistryKeys { get; set; } = new List<string>();
        /// <summary>A startup entry whose name or command holds one of these words is one of its traces.</summary>
        public List<string> Startup { get; set; } = new List<string>();
        /// <summary>How many traces must be found together before the software counts as found.</summary>
        public int MinHits { get; set; } = 2;
    }
}
