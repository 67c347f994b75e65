/* The extensions that start with Edge. */
using Services.Interfaces;

namespace Services.Interfaces.StartupOptimizer
{
    public interface IStartupOptimizerEdgeService : IStartupOptimizerService
    {
    }
}
