/*
 * A startup entry (run key or startup folder) as the unused-startup check sees it: the program it
 * starts, who made it, whether it is on and whether its file still exists.
 */
using Services.Models;

namespace Services.ScanCategories
{
    public class StartupCandidate
    {
        public string Name { get; set; }
        public string ExePath { get; set; }
        public string Publisher { get; set; }
        public bool Enabled { get; set; }
        public bool FileExists { get; set; }
        /// <summary>The run key the entry is in; null for a startup-folder entry.</summary>
        public string RunKey { get; set; }
        public bool IsStartupFolder { get; set; }
        public StartupItem Data { get; set; }
    }
}
