/* The settings' subscription page; the settings view model resolves it lazily. */
namespace FennoLin.Interfaces.ViewModels
{
    public interface ISubscriptionViewModel
    {
    }
}
