/* One thing Windows cleanup can remove (a Disk Cleanup handler's files): its folders, their size and whether it starts ticked. */
using System.Collections.Generic;

namespace Services.WindowsCleanup
{
    public class WindowsCleanupItem
    {
        /// <summary>The Disk Cleanup handler it stands for: "Previous Installations" or "Delivery Optimization Files".</summary>
        public string Handler { get; set; }
        public List<string> Folders { get; set; } = new List<string>();
        /// <summary>The folders themselves go (Windows.old), not only what they hold.</summary>
        public bool RemoveFolders { get; set; }
        public long Bytes { get; set; }
        public bool DefaultOn { get; set; }
    }
}
