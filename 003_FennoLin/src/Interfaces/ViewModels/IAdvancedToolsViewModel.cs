/* The advanced tools page; callers only resolve it. */
namespace FennoLin.Interfaces.ViewModels
{
    public interface IAdvancedToolsViewModel
    {
    }
}
