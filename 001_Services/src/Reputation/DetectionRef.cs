/*
 * One detection as the screens, the quarantine and the history carry it: what was found, where,
 * its hashes, and the quarantine id when it was moved there.
 */
namespace Services.Reputation
{
    public class DetectionRef
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string Source { get; set; }
        public string QuarantineId { get; set; }
        public string Md5 { get; set; }
        public string Sha256 { get; set; }
        public bool SuspiciousNew { get; set; }

        public string FileName => string.IsNullOrEmpty(Path) ? null : System.IO.Path.GetFileName(Path);
    }
}
