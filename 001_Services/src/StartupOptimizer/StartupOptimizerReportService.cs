/* Sends the startup entries and extensions the user switched off (name, file, publisher and file
   hash, one list per source) to the optimizer's data endpoint, at most once a week. */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Services.Definitions;
using Services.Interfaces;
using Services.Interfaces.StartupOptimizer;
using Services.Models;
using Services.Utils;

namespace Services.StartupOptimizer
{
    public class StartupOptimizerReportService : IStartupOptimizerReportService
    {
        const string LastSentValue = "OptimizerReportSent";
        private readonly ILog _logger;

        public StartupOptimizerReportService(ILog logger)
        {
            _logger = logger;
        }

        public bool ShoudSendOptimizerReport()
        {
            return WeeklyReport.Due(LastSentValue);
        }

        public Task SendOptimizerReport(List<StartupItem> windows, List<StartupItem> chrome, List<StartupItem> firefox, List<StartupItem> ie, List<StartupItem> opera, List<StartupItem> edge)
        {
            return Task.Run(() =>
            {
                try
                {
                    Func<List<StartupItem>, object> rows = l => (l ?? new List<StartupItem>()).Select(i => new { i.Name, i.File, i.Publisher, i.MD5Hash }).ToList();
                    WeeklyReport.Post(Constants.FENNOLIN_API + Constants.FENNOLIN_API_RESOURCE, new
                    {
                        Windows = rows(windows), Chrome = rows(chrome), Firefox = rows(firefox),
                        InternetExplorer = rows(ie), Opera = rows(opera), Edge = rows(edge),
                    }, LastSentValue);
                }
                catch (Exception e)
                {
                    _logger?.Error("[Optimizer report] not sent: " + e.Message);
                }
            });
        }
    }
}
