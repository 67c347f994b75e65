/* One running program a mode may act on: its copies, whether it has a window, and the scan's figures (App) when there are some. */
using System.Collections.Generic;
using Services.Models.Antispyware;

namespace Services.Modes
{
    public class ModeCandidate
    {
        public string ProcessName { get; set; }
        public string ExePath { get; set; }
        public int Instances { get; set; }
        public List<int> Pids { get; set; } = new List<int>();
        /// <summary>The copies beyond the one in use, which a full close ends.</summary>
        public List<int> LeftoverPids { get; set; } = new List<int>();
        public bool HasWindow { get; set; }
        public bool IsBrowser { get; set; }
        public bool Sleeping { get; set; }
        /// <summary>Why the program must never be touched ("security", "windows", ...), or null.</summary>
        public string NeverTouch { get; set; }
        /// <summary>Name, memory and CPU from the scan; null when the scan has no data for it.</summary>
        public ProcessInfo App { get; set; }
    }
}
