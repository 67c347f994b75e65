/* The activation window's view model; callers only resolve it. */
namespace FennoLin.Interfaces.ViewModels
{
    public interface IActivationViewModel
    {
    }
}
