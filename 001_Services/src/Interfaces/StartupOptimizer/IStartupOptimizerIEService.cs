/* The extensions that start with Internet Explorer. */
using Services.Interfaces;

namespace Services.Interfaces.StartupOptimizer
{
    public interface IStartupOptimizerIEService : IStartupOptimizerService
    {
    }
}
