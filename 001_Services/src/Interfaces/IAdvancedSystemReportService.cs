/* The system report: sending it with the user's contact and description, saving it as text, and
   disabling the entries the user picked. */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Services.Interfaces
{
    public interface IAdvancedSystemReportService
    {
        Task SendReportAsync(string name, string email, string description, string reportFilePath);
        Task SaveReportAsync(string file, CancellationToken token);
        Task FixAsync(List<SystemItem> items, CancellationToken token);
    }
}
