/* The settings' About page (version, links and the update tab it opens). */
namespace FennoLin.Interfaces.ViewModels
{
    public interface IAboutViewModel
    {
    }
}
