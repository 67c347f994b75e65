/* One startup list of the optimizer (Windows or a browser): its entries, and switching one off,
   on again, or removing it. */
using System.Collections.Generic;
using System.Threading.Tasks;
using Services.Models;

namespace Services.Interfaces
{
    public interface IStartupOptimizerService
    {
        Task<IEnumerable<StartupItem>> GetItemsAsync();
        Task EnableItemAsync(StartupItem item);
        Task DisableItemAsync(StartupItem item);
        Task DeleteItemAsyc(StartupItem item);
    }
}
