/* The Ransomware Shield's settings: on or off, the protected folders, and whether it only warns. */
using System.Collections.Generic;

namespace Services.Ransomware
{
    public class ShieldSettings
    {
        public bool Enabled { get; set; } = true;
        public List<string> Folders { get; set; } = new List<string>();
        /// <summary>Folders the user took off; merging the user's folders does not bring them back.</summary>
        public List<string> Removed { get; set; } = new List<string>();
        /// <summary>Only warn about a burst of changes; no program is stopped.</summary>
        public bool AlertOnly { get; set; }
    }
}
