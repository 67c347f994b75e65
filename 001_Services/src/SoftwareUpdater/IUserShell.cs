/* Starts a program or opens an address as the signed-in user, even from an elevated process. */
namespace Services.SoftwareUpdater
{
    public interface IUserShell
    {
        void Open(string pathOrUrl);
    }
}
