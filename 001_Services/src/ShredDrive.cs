/*
 * A drive as the drive shredder lists it: letter and root, label, model, file system, sizes, its
 * kind (internal, SSD, external, USB stick, memory card), and why a whole-drive wipe is refused
 * ("windows", "app"), null when it is allowed.
 */
using Services.Definitions;

namespace Services
{
    public class ShredDrive
    {
        public string Letter { get; set; }
        public string Root { get; set; }
        public string Label { get; set; }
        public string Model { get; set; }
        public string FileSystem { get; set; }
        public long FreeBytes { get; set; }
        public long TotalBytes { get; set; }
        public ShredDriveKind Kind { get; set; }
        public bool IsSsd { get; set; }
        /// <summary>Flash media: an SSD, a USB stick or a memory card.</summary>
        public bool IsFlash => IsSsd || Kind == ShredDriveKind.UsbStick || Kind == ShredDriveKind.MemoryCard;
        public string EntireBlocked { get; set; }
    }
}
