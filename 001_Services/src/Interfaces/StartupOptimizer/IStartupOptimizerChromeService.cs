/* The extensions that start with Chrome. */
using Services.Interfaces;

namespace Services.Interfaces.StartupOptimizer
{
    public interface IStartupOptimizerChromeService : IStartupOptimizerService
    {
    }
}
