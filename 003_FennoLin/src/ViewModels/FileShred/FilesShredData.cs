/*
 * Bundles a set of file paths with the shred type that should be applied to all of them.
 */
using System.Collections.Generic;
using Services;

namespace FennoLin.ViewModels.FileShred
{
    public class FilesShredData
    {
        public IEnumerable<string> Files { get; set; }
        public ShredType ShredType { get; set; }
    }

}
