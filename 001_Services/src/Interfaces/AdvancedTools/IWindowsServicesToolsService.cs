/* The Windows services tool: the installed services, stopping and starting one (the last
   failure's message is kept for getOperationStatus, "" when it went well) and its properties. */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Services.Interfaces.AdvancedTools
{
    public interface IWindowsServicesToolsService
    {
        Task<List<SystemItem>> GetServicesAsync();
        Task disableServiceAsync(string serviceName, CancellationToken token);
        Task enableServiceAsync(string serviceName, CancellationToken token);
        string getOperationStatus();
        void ShowServiceProperties(string serviceName);
    }
}
