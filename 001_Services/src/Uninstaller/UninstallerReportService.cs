/*
 * Sends the installed programs (name, version, publisher) to the product's system-report endpoint,
 * at most once a week; the time of the last report is kept under the product's registry key.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Services.Definitions;
using Services.Interfaces;
using Services.Interfaces.Uninstaller;
using Services.Utils;

namespace Services.Uninstaller
{
    public class UninstallerReportService : IUninstallerReportService
    {
        const string LastSentValue = "UninstallerReportSent";

        private readonly IUninstallerService _uninstallerService;
        private readonly ILog _logger;

        public UninstallerReportService(IUninstallerService uninstallerService, ILog logger)
        {
            _uninstallerService = uninstallerService;
            _logger = logger;
        }

        public bool ShoudSendUninstallerReport()
        {
            return WeeklyReport.Due(LastSentValue);
        }

        /// <summary>Posts in the background; the time is stored only when the server took the report.</summary>
        public void SendUninstallerReport()
        {
            Task.Run(() =>
            {
                try
                {
                    var apps = _uninstallerService.GetInstalledApps().Select(a => new { a.Name, a.Version, a.Publisher }).ToList();
                    WeeklyReport.Post(Constants.FENNOLIN_API + Constants.FENNOLIN_API_SYS_REPORT, new { Type = "uninstaller", Apps = apps }, LastSentValue);
                }
                catch (Exception e)
                {
                    _logger?.Error("[Uninstaller report] not sent: " + e.Message);
                }
            });
        }
    }
}
