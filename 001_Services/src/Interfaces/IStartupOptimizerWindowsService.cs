/* The programs that start with Windows. */
namespace Services.Interfaces
{
    public interface IStartupOptimizerWindowsService : IStartupOptimizerService
    {
    }
}
