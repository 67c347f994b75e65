/* Sends the installed drivers (device, version, date, provider, hardware id) to the product's
   driver store endpoint, at most once a week. */
using System;
using System.Linq;
using System.Threading.Tasks;
using Services.Definitions;
using Services.Interfaces;
using Services.Interfaces.DriversUpdater;
using Services.Utils;

namespace Services.DriversUpdater
{
    public class DriversReportService : IDriversReportService
    {
        const string LastSentValue = "DriversReportSent";
        private readonly IDriversUpdaterService _drivers;
        private readonly ILog _logger;

        public DriversReportService(IDriversUpdaterService drivers, ILog logger)
        {
            _drivers = drivers;
            _logger = logger;
        }

        public bool ShouldSendDriversReport()
        {
            return WeeklyReport.Due(LastSentValue);
        }

        /// <summary>Posts in the background; the time is stored only when the server took the report.</summary>
        public void SendDriversReport()
        {
            Task.Run(async () =>
            {
                try
                {
                    var drivers = (await _drivers.GetDriversAsync()).Select(d => new { d.Name, d.Version, Date = d.Date?.ToString("yyyy-MM-dd"), d.Provider, d.HardwareId }).ToList();
                    WeeklyReport.Post(Constants.BELVAREX_API + Constants.BELVAREX_STORE_DRIVERS, new { Drivers = drivers }, LastSentValue);
                }
                catch (Exception e)
                {
                    _logger?.Error("[Drivers report] not sent: " + e.Message);
                }
            });
        }
    }
}
