/*
 * Facts about this computer's programs that the new UI shows: how many programs are installed,
 * counted from the uninstall entries as the software updater lists them.
 */
using Services.SoftwareUpdater;

namespace Services.Startup
{
    public static class ProgramAssurance
    {
        public static int InstalledProgramCount()
        {
            return new WindowsInstalledPrograms().List().Count;
        }
    }
}
