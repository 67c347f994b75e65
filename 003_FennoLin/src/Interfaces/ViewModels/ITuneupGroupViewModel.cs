/* The tune-up group as the update check sees it: whether it shows a tune-up result and whether the update popup follows the operation. */
namespace FennoLin.Interfaces.ViewModels
{
    public interface ITuneupGroupViewModel
    {
        bool IsTuneupResultScan { get; set; }
        bool ShouldShowUpdateAfterOperation { get; set; }
    }
}
