/* Sends the startup entries the user switched off, one list per source, to the optimizer's data
   service, at most once a week. */
using System.Collections.Generic;
using System.Threading.Tasks;
using Services.Models;

namespace Services.Interfaces.StartupOptimizer
{
    public interface IStartupOptimizerReportService
    {
        bool ShoudSendOptimizerReport();
        Task SendOptimizerReport(List<StartupItem> windows, List<StartupItem> chrome, List<StartupItem> firefox, List<StartupItem> ie, List<StartupItem> opera, List<StartupItem> edge);
    }
}
