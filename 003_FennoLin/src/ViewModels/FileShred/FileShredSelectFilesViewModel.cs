/*
 * Keeps the list of paths to shred and the chosen overwrite count, and starts a run through the
 * progress view model. Paths come from four sources: drag-and-drop, a file picker, the parent's
 * FilesToShred property, or the recycle bin folder when the parent's IsRecycleBinShred turns true.
 * Every source goes through AddFiles, which skips empty, missing and duplicate paths and keeps the
 * list sorted. Collection-changed handlers refresh the clear, shred and remove commands, so their
 * enabled state follows the list contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Prism.Commands;
using FennoLin.Interfaces;
using System.Collections.ObjectModel;
using Services;
using FennoLin.Interfaces.ViewModels;
using FennoLin.Utils;
using System.Globalization;

namespace FennoLin.ViewModels.FileShred
{
	public class FileShredSelectFilesViewModel : NavigationAwareViewModel
	{
		private readonly IInteractionService _interactionService;
		private readonly IFileShredderViewModel _fileShredderViewModel;
		private readonly ObservableCollection<string> _items;
		private readonly FileShredProgressViewModel _fileShredProgressViewModel;
		private Dictionary<ShredType, string> _fileDeleteOptions;
		private ShredType _fileDeleteOption;
		private DelegateCommand<IEnumerable<string>> _dropItemsCmd;
		private DelegateCommand _addItemsCmd;
		private DelegateCommand _removeSelectedItemsCmd;
		private DelegateCommand _clearListCmd;
		private DelegateCommand _shredCmd;

		public FileShredSelectFilesViewModel(
			IInteractionService interactionService,
			IFileShredderViewModel fileShredderViewModel,
			FileShredProgressViewModel fileShredProgressViewModel)
		{
			this._fileShredProgressViewModel = fileShredProgressViewModel;
			this._fileShredderViewModel = fileShredderViewModel;

			this._interactionService = interactionService;

			this._items = new ObservableCollection<string>();
			this._items.CollectionChanged += (s, e) =>
			{
				// The command fields are created lazily by their properties, so they are still
				// null if the list changes before the view first reads them.
				if (this._clearListCmd != null)
					this._clearListCmd.RaiseCanExecuteChanged();
				if (this._shredCmd != null)
					this._shredCmd.RaiseCanExecuteChanged();
			};
			this.SelectedItems = new ObservableCollection<string>();
			this.SelectedItems.CollectionChanged += (s, e) =>
			{
				this._removeSelectedItemsCmd.RaiseCanExecuteChanged();
			};

			// Maps each overwrite pass count to the text shown for it. The default choice below is
			// three passes.
			this._fileDeleteOptions = new Dictionary<ShredType, string>();
			this._fileDeleteOptions.Add(ShredType.Overwrite3, "3 Overwrites");
			this._fileDeleteOptions.Add(ShredType.Overwrite7, "7 Overwrites");
			this._fileDeleteOptions.Add(ShredType.Overwrite35, "35 Overwrites");

			this.FileDeleteOption = ShredType.Overwrite3;

			// The handler is attached only when the parent is the concrete FileShredderViewModel,
			// which raises PropertyChanged through BindableBase.
			if (fileShredderViewModel as FileShredderViewModel != null)
			{
				(fileShredderViewModel as FileShredderViewModel).PropertyChanged += (s, e) =>
				{
					if (e.PropertyName == "FilesToShred" )
						Application.Current.Dispatcher.BeginInvoke(new Action(() =>
						{
							AddFiles(fileShredderViewModel.FilesToShred);
						}));
					// Only a change to true loads the recycle bin. If reading the folder throws,
					// the whole list of entries is never built, so the current list stays as it
					// was.
					if (e.PropertyName == "IsRecycleBinShred" && fileShredderViewModel.IsRecycleBinShred)
						Application.Current.Dispatcher.BeginInvoke(new Action(() =>
						{
							try
							{
								AddRecycleBinFiles();
							}
							catch (Exception ex)
							{

							}
						}));
				};
			}
		}

		public ObservableCollection<string> FilesToShred
		{
			get { return this._items; }
		}

		public ObservableCollection<string> SelectedItems { get; private set; }


		public Dictionary<ShredType, string> FileDeleteOptions
		{
			get { return this._fileDeleteOptions; }
			set { SetProperty(ref this._fileDeleteOptions, value); }
		}

		public ShredType FileDeleteOption
		{
			get { return _fileDeleteOption; }
			set { SetProperty(ref this._fileDeleteOption, value); }
		}


		public ICommand DropItemsCommand
		{
			get { return this._dropItemsCmd ?? (this._dropItemsCmd = new DelegateCommand<IEnumerable<string>>(this.ExecuteDropItems)); }
		}

		private void ExecuteDropItems(IEnumerable<string> items)
		{
			if (items != null && items.Any())
				this.AddFiles(items);
		}

		public ICommand AddItemsCommand
		{
			get { return this._addItemsCmd ?? (this._addItemsCmd = new DelegateCommand(this.ExecuteAddItems)); }
		}

		private async void ExecuteAddItems()
		{
			this.AddFiles(await _interactionService.GetUserSelectedFilesAsync(true));
		}

		public ICommand RemoveSelectedItemsCommand
		{
			get { return this._removeSelectedItemsCmd ?? (this._removeSelectedItemsCmd = new DelegateCommand(this.RemoveSelectedItems, this.CanRemoveSelectedItems)); }
		}

		private void RemoveSelectedItems()
		{
			// Repeats the CanExecute check for direct calls that bypass the command.
			if (!this.CanRemoveSelectedItems())
				throw new InvalidOperationException();

			// Removal runs over an array snapshot, so the loop does not depend on SelectedItems
			// staying unchanged while paths are removed.
			var items = this.SelectedItems.ToArray();
			foreach (var item in items)
				this.FilesToShred.Remove(item);

			this.SelectedItems.Clear();
		}

		private bool CanRemoveSelectedItems()
		{
			return this.SelectedItems.Any();
		}

		public ICommand ClearListCommand
		{
			get { return this._clearListCmd ?? (this._clearListCmd = new DelegateCommand(this.ClearList, this.CanClearList)); }
		}

		private void ClearList()
		{
			if (!this.CanClearList())
				throw new InvalidOperationException();

			// The selection is cleared first so it never names paths that are no longer in the
			// list.
			this.SelectedItems.Clear();
			this.FilesToShred.Clear();
		}

		private bool CanClearList()
		{
			return this.FilesToShred.Any();
		}

		public ICommand ShredCommand
		{
			get { return this._shredCmd ?? (this._shredCmd = new DelegateCommand(this.ExecuteShred, this.CanExecuteShred)); }
		}

		private void ExecuteShred()
		{
			this._fileShredderViewModel.IsProgressVisible = true;
			this._fileShredderViewModel.IsSelectVisible = false;

			// ToList passes a separate list, so later edits in the selection view don't alter the
			// set being shredded.
			this._fileShredProgressViewModel.Init(new FilesShredData
			{
				Files = this.FilesToShred.ToList(),
				ShredType = this.FileDeleteOption
			});
		}

		private bool CanExecuteShred()
		{
			return this.FilesToShred.Any();
		}

		private void AddFiles(IEnumerable<string> newFiles)
		{
			foreach (var newFile in newFiles)
			{
				if (string.IsNullOrEmpty(newFile))
					continue;
				// A path must exist as a file or a folder at the moment it is added.
				if (!File.Exists(newFile) && !Directory.Exists(newFile))
					continue;
				// Duplicates are matched case-insensitively with the invariant culture. For
				// example, C:\A.txt and c:\a.TXT count as one, and the spelling added first is
				// kept.
				if (FilesToShred.Any(item => string.Compare(item, newFile, true, CultureInfo.InvariantCulture) == 0)) continue;

				FilesToShred.Add(newFile);
			}

			// The whole list is re-sorted by path string after each batch, not only after new
			// items.
			FilesToShred.Sort(f => f);
		}

		private void AddRecycleBinFiles()
		{
			// Adds each top-level entry of the recycle bin folder, files and subfolders alike. The
			// progress step later counts a subfolder as all the files inside it.
			AddFiles(new DirectoryInfo(Services.Utils.RegistryUtils.GetRecycleBinPath()).EnumerateFileSystemInfos("*.*").Select(e => e.FullName).ToList());
		}
	}
}
