/*
 * Removes a spyware file the scan found; true when it is no longer in its place.
 */
namespace Services.Interfaces.Antispyware
{
    public interface IFileSpywareFixer
    {
        bool Fix(FileSpyware spyware);
    }
}
