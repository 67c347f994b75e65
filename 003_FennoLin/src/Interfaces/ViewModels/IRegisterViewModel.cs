/* The classic register (activation) view model; callers only resolve it and hand it on. */
namespace FennoLin.Interfaces.ViewModels
{
    public interface IRegisterViewModel
    {
    }
}
