/*
 * One spyware definition: a file is spyware when its MD5 or SHA-256 matches.
 */
namespace Services.Models.Antispyware
{
    public class FileSpywareDefinition
    {
        public string Name { get; set; }
        public string Md5 { get; set; }
        public string Sha256 { get; set; }
        /// <summary>A definition added recently and not yet confirmed.</summary>
        public bool IsSuspiciousNew { get; set; }
    }
}
