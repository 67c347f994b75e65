/* The tune-up page inside the tune-up group. */
namespace FennoLin.Interfaces.ViewModels
{
    public interface ITuneupViewModel
    {
    }
}
