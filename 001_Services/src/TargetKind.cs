/* What a found clean target is: the content of a folder, or one file. */
namespace Services
{
    public enum TargetKind
    {
        Folder,
        SingleFile
    }
}
