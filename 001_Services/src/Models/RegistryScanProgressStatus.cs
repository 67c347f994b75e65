/*
 * Progress of a registry scan: the key being read, how many keys were read and how many errors found.
 */
namespace Services.Models
{
    public class RegistryScanProgressStatus
    {
        public string CurrentKey { get; set; }
        public string CurrentlyScannedCategory { get; set; }
        public uint ScannedKeys { get; set; }
        public uint ErrorsCount { get; set; }
    }
}
