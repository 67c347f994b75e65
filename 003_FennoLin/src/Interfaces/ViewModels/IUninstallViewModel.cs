/* The uninstaller as the update check sees it: a context-menu uninstall, and whether the update popup follows the operation. */
namespace FennoLin.Interfaces.ViewModels
{
    public interface IUninstallViewModel
    {
        bool IsContextMenuUninstall { get; set; }
        bool ShouldShowUpdateAfterOperation { get; set; }
    }
}
