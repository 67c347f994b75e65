/* The classic startup optimizer: whether it was opened for the updater's services popup, and the service to show. */
namespace FennoLin.Interfaces.ViewModels
{
    public interface IStartupOptimizerViewModel
    {
        bool IsServicesPopup { get; set; }
        string SelectedServiceName { get; set; }
    }
}
