/*
 * One place the clean engine found junk in: the item it belongs to, the folder or file, what it
 * holds and whether it is chosen for cleaning.
 */
using System.Collections.Generic;

namespace Services
{
    public class CleanTarget
    {
        public CleanItemDef Item { get; set; }
        public TargetKind Kind { get; set; }
        /// <summary>The folder or file path.</summary>
        public string Where { get; set; }
        public long Count { get; set; }
        public long Bytes { get; set; }
        public string BrowserId => Item?.BrowserId;
        public string Owner => Item?.Owner;
        public bool Checked { get; set; }
        internal List<string> Files { get; set; } = new List<string>();
    }
}
