/*
 * What happened to one file handed to the shredder.
 */
namespace Services.Models.FileShred
{
    public enum FileShredStatus
    {
        Success,
        FileNotFound,
        InUse,
        Error
    }
}
