/* The advanced system tools page; callers only resolve it. */
namespace FennoLin.Interfaces.ViewModels
{
    public interface IAdvancedSystemToolsViewModel
    {
    }
}
