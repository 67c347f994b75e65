/* The extensions that start with Opera. */
using Services.Interfaces;

namespace Services.Interfaces.StartupOptimizer
{
    public interface IStartupOptimizerOperaService : IStartupOptimizerService
    {
    }
}
