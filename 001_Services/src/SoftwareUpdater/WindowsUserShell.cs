/* Hands the path to Explorer, which runs it with the signed-in user's own rights. */
using System.Diagnostics;

namespace Services.SoftwareUpdater
{
    public class WindowsUserShell : IUserShell
    {
        public void Open(string pathOrUrl)
        {
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + pathOrUrl + "\"") { UseShellExecute = false });
        }
    }
}
