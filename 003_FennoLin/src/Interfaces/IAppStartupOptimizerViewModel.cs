/* One list of the startup optimizer (Windows or one browser), the one its tab header selects. */
namespace FennoLin.Interfaces
{
    public interface IAppStartupOptimizerViewModel
    {
    }
}
