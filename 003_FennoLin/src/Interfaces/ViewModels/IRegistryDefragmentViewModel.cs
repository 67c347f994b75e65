/* The registry defragment page; callers only resolve it. */
namespace FennoLin.Interfaces.ViewModels
{
    public interface IRegistryDefragmentViewModel
    {
    }
}
