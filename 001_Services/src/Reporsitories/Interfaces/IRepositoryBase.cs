/*
 * A contract for reading a stored integer version and replacing it, with success reported as a
 * bool.
 */
namespace Services.Reporsitories.Interfaces
{
    public interface IRepositoryBase
    {
        int GetVersion();
        bool UpdateVersion(int newVersion);
    }
}
