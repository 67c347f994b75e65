/*
 * The counts of a quick analysing scan, published before a drive shred.
 */
namespace Services.Interfaces.AppScanner
{
    public class ScanResultPayload
    {
        public long RegistryIssues { get; set; }
        public long JunkFiles { get; set; }
        public long VulnerableSoftware { get; set; }
    }
}
