/* The extensions that start with Brave. */
using Services.Interfaces;

namespace Services.Interfaces.StartupOptimizer
{
    public interface IStartupOptimizerBraveService : IStartupOptimizerService
    {
    }
}
