/*
 * Sends the list of installed programs to the product's report endpoint, at most once a week.
 */
namespace Services.Interfaces.Uninstaller
{
    public interface IUninstallerReportService
    {
        bool ShoudSendUninstallerReport();
        void SendUninstallerReport();
    }
}
