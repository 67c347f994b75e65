/*
 * What a drive shred overwrites: the free space only, or the whole drive.
 */
namespace Services.Models.Antispyware
{
    public enum ShredOperation
    {
        ShredEmptySpaceOnly = 0,
        ShredFullDrive = 1
    }
}
