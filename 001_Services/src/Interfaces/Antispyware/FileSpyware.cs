/*
 * A file the spyware scan matched against a definition: where it is, its size and hashes, and the
 * definition's name and marks.
 */
namespace Services.Interfaces.Antispyware
{
    public class FileSpyware
    {
        public string Path { get; set; }
        /// <summary>Size in bytes; negative when it was not read.</summary>
        public long Size { get; set; } = -1;
        /// <summary>The threat name from the matching definition.</summary>
        public string Name { get; set; }
        public string Md5 { get; set; }
        public string Sha256 { get; set; }
        /// <summary>The definition is new and not yet confirmed, so the item starts unticked.</summary>
        public bool SuspiciousNew { get; set; }
        public bool StartsUnticked => SuspiciousNew || ProtectedReason != null;
        /// <summary>Why the file should be checked before removing it; null when nothing speaks against it.</summary>
        public string ProtectedReason { get; set; }
    }
}
