/*
 * What a spyware scan covers: the files and folders to walk, and whether to hash every file
 * (deep) or only executable and script types.
 */
using System.Collections.Generic;

namespace Services.Interfaces.Antispyware
{
    public class FileSpywareScanSettings
    {
        public List<string> TargetPaths { get; set; } = new List<string>();
        public bool Deep { get; set; }
    }
}
