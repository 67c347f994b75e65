/* The extensions that start with Firefox. */
using Services.Interfaces;

namespace Services.Interfaces.StartupOptimizer
{
    public interface IStartupOptimizerFirefoxService : IStartupOptimizerService
    {
    }
}
