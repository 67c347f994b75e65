/*
 * Shows the program's modal file, save, folder and message dialogs and returns their answers as
 * already-completed tasks, so each call blocks the calling thread until the user closes the
 * dialog. Cancelling yields an empty sequence from the file picker and null from the save and
 * folder pickers.
 */
using Autofac;
using System.Threading.Tasks;
using FennoLin.Interfaces;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Windows;
using System;
using System.Linq;

namespace FennoLin.Interactions
{
    internal class InteractionService : IInteractionService
    {
        private readonly IContainer _container;

        public InteractionService(IContainer container)
        {
            _container = container;
        }

        public void ShowActivationWindow()
        {
        }

        public Task<IEnumerable<string>> GetUserSelectedFilesAsync(bool multiSelect = true)
        {
            var dialog = new OpenFileDialog()
            {
                Multiselect = multiSelect
            };

            if (dialog.ShowDialog() == true)
            {
                return Task.FromResult(dialog.FileNames.AsEnumerable());
            }

            // Cancelling yields an empty sequence rather than null, so callers can enumerate the
            // result without a check.
            return Task.FromResult(new string[0].AsEnumerable());
        }

        public Task<bool> ShowConfirmationAsync(string message, string title)
        {
            // Only OK counts as confirmation; Cancel or closing the box returns false.
            return Task.FromResult(MessageBoxResult.OK == MessageBox.Show(message, title, MessageBoxButton.OKCancel, MessageBoxImage.Warning));
        }

        public Task ShowAlertAsync(string message, string title)
        {
            return Task.FromResult(MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information));
        }

        public Task<string> GetSaveFilePathAsync(string filter = null, string defaultExt = "*.txt", string title = null)
        {
            // The suggested name is Report- followed by twelve digits of local time, two each for
            // year, month, day, hour, minute and second.
            var dialog = new SaveFileDialog()
            {
                Filter = filter,
                DefaultExt = defaultExt,
                Title = title,
                FileName = string.Format("Report-{0}.txt", DateTime.Now.ToString("yyMMddHHmmss"))
            };

            if (dialog.ShowDialog() == true)
            {
                return Task.FromResult(dialog.FileName);
            }

            return Task.FromResult((string)null);
        }

        public Task<string> GetFolderPathAsync(string title = null)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            // A blank or whitespace title keeps the dialog's default description.
            if (!string.IsNullOrWhiteSpace(title))
            {
                dialog.Description = title;
            }

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                return Task.FromResult(dialog.SelectedPath);
            }

            return Task.FromResult((string)null);
        }
    }
}
