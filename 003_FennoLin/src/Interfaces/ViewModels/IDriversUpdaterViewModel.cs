/* The drivers updater page; callers only resolve it. */
namespace FennoLin.Interfaces.ViewModels
{
    public interface IDriversUpdaterViewModel
    {
    }
}
