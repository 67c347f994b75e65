/* Sends the installed drivers to the product's driver store, at most once a week. */
namespace Services.Interfaces.DriversUpdater
{
    public interface IDriversReportService
    {
        bool ShouldSendDriversReport();
        void SendDriversReport();
    }
}
