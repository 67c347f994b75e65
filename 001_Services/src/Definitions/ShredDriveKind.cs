/* The kinds of drive the drive shredder tells apart when naming a drive. */
namespace Services.Definitions
{
    public enum ShredDriveKind
    {
        Internal,
        InternalSsd,
        ExternalDrive,
        UsbStick,
        MemoryCard
    }
}
