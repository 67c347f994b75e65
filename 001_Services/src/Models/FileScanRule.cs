/*
 * A junk-file rule: the files matching Pattern in Folder (environment variables expanded) are
 * junk of type Category. Setting names the scan option that switches the rule on; a rule with no
 * setting is always on.
 */
using System.Collections.Generic;
using Services.Definitions;

namespace Services.Models
{
    public class FileScanRule
    {
        public ErrorTypes Category { get; set; }
        /// <summary>The category text the results show, e.g. "Temporary Files".</summary>
        public string Name { get; set; }
        public string Folder { get; set; }
        /// <summary>File patterns separated by ';'; "*" when empty.</summary>
        public string Pattern { get; set; }
        public bool IncludeSubFolders { get; set; }
        /// <summary>Only files not written for this many hours are junk.</summary>
        public int MinAgeHours { get; set; }
        public string Setting { get; set; }
        public bool IsActive { get; set; } = true;

        public IEnumerable<string> Patterns()
        {
            var parts = (Pattern ?? "").Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 0 ? new[] { "*" } : parts;
        }
    }
}
