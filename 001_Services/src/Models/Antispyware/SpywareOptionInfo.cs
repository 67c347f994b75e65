/*
 * A place the spyware scan can cover (a whole drive, or folders on it), with the setting that
 * remembers whether it is picked and, for drives, their size.
 */
namespace Services.Models.Antispyware
{
    public class SpywareOptionInfo
    {
        public string DisplayName { get; set; }
        /// <summary>The drive the option is on, e.g. "C:\".</summary>
        public string Drive { get; set; }
        public string[] Paths { get; set; } = new string[0];
        public bool IsDriveOption { get; set; }
        public string RegistrySettingsKey { get; set; }
        public long FreeSpaceInBytes { get; set; }
        public long TotalSpaceInBytes { get; set; }
    }
}
