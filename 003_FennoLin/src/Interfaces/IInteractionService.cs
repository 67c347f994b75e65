/* The dialogs the view models ask for (files, save path, folder, confirmation, alert); InteractionService shows them. */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FennoLin.Interfaces
{
    public interface IInteractionService
    {
        void ShowActivationWindow();
        Task<IEnumerable<string>> GetUserSelectedFilesAsync(bool multiSelect = true);
        Task<bool> ShowConfirmationAsync(string message, string title);
        Task ShowAlertAsync(string message, string title);
        Task<string> GetSaveFilePathAsync(string filter = null, string defaultExt = "*.txt", string title = null);
        Task<string> GetFolderPathAsync(string title = null);
    }
}
