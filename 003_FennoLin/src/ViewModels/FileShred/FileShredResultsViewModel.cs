/*
 * Shows the outcome of a shredding run and offers two next steps: back to an emptied selection
 * list, or re-shredding the files that failed. Init stores the result and raises a change notice
 * for it. When the parent asks for it, Init also shows a popup once.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using Services.Models.FileShred;
using FennoLin.Interfaces.ViewModels;
using System.Threading.Tasks;
using Services.Utils;
using FennoLin.Utils;
using Services.Models;

namespace FennoLin.ViewModels.FileShred
{
	public class FileShredResultsViewModel : BindableBase
	{
		private readonly IFileShredderViewModel _fileShredderViewModel;

		public FileShredResult Result { get; private set; }

		public ICommand ShowShredStartCommand { get; private set; }

		public ICommand ShredErrorFilesCommand { get; private set; }


		public FileShredResultsViewModel(IFileShredderViewModel fileShredderViewModel)
		{
			this.ShowShredStartCommand = new DelegateCommand(this.ExecuteShowShredStart);
			this.ShredErrorFilesCommand = new DelegateCommand(this.ExecuteShredErrorFiles);

			this._fileShredderViewModel = fileShredderViewModel;
		}


		public void Init(FileShredResult result)
		{
			this.Result = result;
			this.OnPropertyChanged(() => this.Result);
			if (_fileShredderViewModel.ShouldShowUpdateAfterOperation)
			{
				ViewsUtils.ShowNewVersionAvailablePopupView(isUpdate: false, message: "Scan and cleaning complete!", targetPage: "right-click-shred");

				// The request flag is reset after the popup is shown, so each request shows it
				// only once.
				_fileShredderViewModel.ShouldShowUpdateAfterOperation = false;
			}
		}

		private void ExecuteShowShredStart()
		{
			this._fileShredderViewModel.IsResultVisible = false;
			this._fileShredderViewModel.IsSelectVisible = true;
			_fileShredderViewModel.ResetSelection();
		}

		private async void ExecuteShredErrorFiles()
		{
			// Entries reported as FileNotFound are left out, since there is nothing left at those
			// paths. Every other failure status is retried.
			var filesToReShred = this.Result.Errors.Where(file => file.Status != FileShredStatus.FileNotFound).Select(item => item.Filepath).ToList();

			this._fileShredderViewModel.IsResultVisible = false;
			this._fileShredderViewModel.IsProgressVisible = true;
			await Task.Delay(500);
			// The retry run reuses the overwrite option that is still selected in the selection
			// view model.
			this._fileShredderViewModel.ProgressVM.Init(new FilesShredData
			{
				Files = filesToReShred,
				ShredType = this._fileShredderViewModel.SelectVM.FileDeleteOption
			});
		}
	}
}
