/*
 * Runs one shredding pass from start to finish. Init first counts the files under each chosen
 * path. It then subscribes OnFileShredStatus to the shred service's progress reports and awaits
 * ShredAsync with a cancellation token. When the run ends, it switches the parent view from
 * progress to results and passes the collected failures and the counted total to the results view
 * model. The token source acts as the busy flag: the stop command cancels it, and a second start
 * while it exists throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Prism.Commands;
using Prism.Mvvm;
using Services.Utils;
using SharpRaven.Data;
using Services.Interfaces;
using Services.Definitions;
using Services.Models;
using System.Windows.Input;
using System.Windows;
using Services.Models.FileShred;
using System.Reactive.Linq;
using Services;
using FennoLin.Interfaces.ViewModels;
using System.Threading;

namespace FennoLin.ViewModels.FileShred
{
	public class FileShredProgressViewModel : BindableBase
	{
		private readonly FileShredResultsViewModel _fileShredResultsViewModel;
		private readonly IFileShredService _fileShredder;
		private readonly IFileShredderViewModel _fileShredderViewModel;
		/// <summary>
		/// Failures reported during the current run. A new list is made at each start and handed to
		/// the FileShredResult at the end.
		/// </summary>
		private List<FileShredInfo> _errors;


		public FileShredProgressInfo CurrentStatus { get; private set; }

		public double CurrentProgress
		{
			get
			{
				if (this.CurrentStatus == null)
					return 0;

				// Percentage of files processed: for example, index 25 of 200 gives 25 / 200 * 100
				// = 12.5. The 1.0 factors force floating-point division, so integer counts don't
				// truncate the ratio to 0.
				return 1.0 * this.CurrentStatus.ShredFileIndex / (1.0 * this.CurrentStatus.TotalShredFileCount) * 100.0;
			}
		}

		public ICommand StopFileShredCommand { get; private set; }


		public FileShredProgressViewModel(
			Func<IFileShredService> fileShredderFactory,
			IFileShredderViewModel fileShredderViewModel,
			FileShredResultsViewModel fileShredResultsViewModel)
		{
			this._fileShredResultsViewModel = fileShredResultsViewModel;
			this._fileShredderViewModel = fileShredderViewModel;
			this._fileShredder = fileShredderFactory();
			this._errors = new List<FileShredInfo>();

			this.StopFileShredCommand = new DelegateCommand(this.ExecuteStopFileShred);
		}

		public void Init(FilesShredData filesShredData)
		{
			this.StartFilesShred(filesShredData);
		}

		/// <summary>
		/// Non-null only while a run is active. StartFilesShred and ExecuteStopFileShred both check
		/// it to tell whether a run is in progress.
		/// </summary>
		CancellationTokenSource _tcsShredFiles = null;
		IDisposable _shredSubscription = null;

		/// <summary>
		/// This is async void, so Init returns as soon as ShredAsync first yields. The result
		/// hand-off then runs on the continuation.
		/// </summary>
		private async void StartFilesShred(FilesShredData filesShredData)
		{
			if (this._tcsShredFiles != null)
				throw new Exception("File shredding already started");

			this._errors = new List<FileShredInfo>();

			// Global flag that stays false for the whole run and is set back to true after it.
			Constants.APP_IDLE = false;

			var shredFileCount = (ulong)0;

			// A file path counts 1, and a folder counts every file in all its subfolders. For
			// example, one file plus a folder holding 4 nested files gives 5. A path that is
			// neither adds nothing, and a folder whose enumeration throws adds nothing either.
			foreach (var fileOrFolder in filesShredData.Files)
			{
				if (File.Exists(fileOrFolder))
					shredFileCount++;
				try
				{
					if (Directory.Exists(fileOrFolder))
						shredFileCount += (ulong)Directory.EnumerateFiles(fileOrFolder, "*", SearchOption.AllDirectories).Count();
				}
				catch (Exception ex) 
				{
						
				}
			}
			this._tcsShredFiles = new CancellationTokenSource();

			try
			{
				// The subscription is made before the shred call so that progress from the call
				// reaches OnFileShredStatus. It is disposed in finally, so callbacks stop after
				// cancellation or failure too.
				this._shredSubscription = this._fileShredder
					.Subscribe(this.OnFileShredStatus);

				await this._fileShredder.ShredAsync(filesShredData.Files, shredFileCount, filesShredData.ShredType, this._tcsShredFiles.Token);
			}
			catch (OperationCanceledException ex)
			{
			}
			catch (Exception ex)
			{
			}
			finally
			{
				if (this._shredSubscription != null)
				{
					this._shredSubscription.Dispose();
					this._shredSubscription = null;
				}
			}

			// Cleared so that a later Init, such as a re-shred started from the results view, is
			// not refused.
			this._tcsShredFiles = null;
			Constants.APP_IDLE = true;

			this._fileShredderViewModel.IsProgressVisible = false;
			this._fileShredderViewModel.IsResultVisible = true;

			// The total passed on is the pre-counted number, not the number of progress reports
			// received.
			this._fileShredResultsViewModel.Init(new FileShredResult(_errors, shredFileCount));
		}

		private void ExecuteStopFileShred()
		{
			if (this._tcsShredFiles != null)
				this._tcsShredFiles.Cancel();
		}

		private void OnFileShredStatus(FileShredProgressInfo fileStatus)
		{
			this.CurrentStatus = fileStatus;
			this.OnPropertyChanged(() => this.CurrentStatus);
			this.OnPropertyChanged(() => this.CurrentProgress);

			// Every non-success report is kept, including missing files, so the results view can
			// list and filter them.
			if (fileStatus.Status != FileShredStatus.Success)
				this._errors.Add(new FileShredInfo(fileStatus.CurrentFile, fileStatus.Status));
		}
	}
}
