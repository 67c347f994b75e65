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

        /// <summary>A line of the blocker's activity: a "Known spyware (Name)" reason gives the name, any other reason stands as it is.</summary>
        public static DetectionRef FromBlocker(Blocker.BlockerActivity a)
        {
            if (a == null) return null;
            const string named = "Known spyware (";
            var name = a.Reason != null && a.Reason.StartsWith(named) && a.Reason.EndsWith(")")
                ? a.Reason.Substring(named.Length, a.Reason.Length - named.Length - 1) : a.Reason;
            return new DetectionRef
            {
                Name = name ?? a.Program,
                Path = a.Path,
                Source = "blocker",
                SuspiciousNew = a.Reason == "Suspicious (new detection)",
            };
        }
    }
}
