/*
 * Parent view model for the shredding screen. It builds the results, progress and selection child
 * view models and passes itself to each, so the children can switch which one is shown. Setting an
 * IsXVisible flag to true makes the matching child the ActiveVM, so the view shows whichever child
 * was last made visible. It also holds FilesToShred and IsRecycleBinShred, which the selection
 * view model watches in order to load paths.
 */
using System.Collections.Generic;
using System.Linq;
using Prism.Mvvm;
using Services.Interfaces;
using FennoLin.Interfaces;
using FennoLin.Interfaces.ViewModels;
using FennoLin.ViewModels.FileShred;
using Services.Definitions;


namespace FennoLin.ViewModels.FileShred
{
	class FileShredderViewModel : BindableBase, IFileShredderViewModel
	{
		private IInteractionService _interactionService;


		public FileShredderViewModel(
			IInteractionService interactionService, 
			System.Func<IFileShredService> fileShredderFactory)
		{
			this._interactionService = interactionService;
		
			// Creation order matters: progress needs the results view model, and selection needs
			// the progress view model.
			this.resultVM = new FileShredResultsViewModel(this);
			this.progressVM = new FileShredProgressViewModel(
				fileShredderFactory,
				this,
				this.resultVM);
			this.selectVM = new FileShredSelectFilesViewModel(interactionService, this, this.progressVM);

			// Set after selectVM is assigned, so ActiveVM starts as the selection view model
			// rather than null.
			this.IsSelectVisible = true;
			this.IsProgressVisible = false;
			this.IsResultVisible = false;
		}


		IEnumerable<string> filesToShred = Enumerable.Empty<string>();
		public IEnumerable<string> FilesToShred
		{
			get => this.filesToShred;
			set { this.SetProperty(ref this.filesToShred, value); }
		}


		FileShredSelectFilesViewModel selectVM;
		public FileShredSelectFilesViewModel SelectVM
		{
			get => this.selectVM;
			set { this.SetProperty(ref this.selectVM, value); }
		}

		bool isSelectVisible;
		public bool IsSelectVisible
		{
			get { return this.isSelectVisible; }
			set
			{
				this.SetProperty(ref this.isSelectVisible, value);
				// A false value leaves ActiveVM unchanged. The other visibility setters follow the
				// same rule.
				if (value)
					this.ActiveVM = this.SelectVM;
			}
		}


		FileShredProgressViewModel progressVM;
		public FileShredProgressViewModel ProgressVM
		{
			get => this.progressVM;
			// Unlike SelectVM, this setter raises no change notification.
			set => this.progressVM = value;
		}


		bool isProgressVisible;
		public bool IsProgressVisible
		{
			get => this.isProgressVisible;
			set
			{
				this.SetProperty(ref this.isProgressVisible, value);
				if (value)
					this.ActiveVM = this.ProgressVM;
			}
		}


		FileShredResultsViewModel resultVM;
		public FileShredResultsViewModel ResultVM
		{
			get => this.resultVM;
			set => this.resultVM = value;
		}

		bool isResultVisible;
		public bool IsResultVisible
		{
			get => this.isResultVisible;
			set
			{
				this.SetProperty(ref this.isResultVisible, value);
				if (value)
					this.ActiveVM = this.ResultVM;
			}
		}


		object activeVM;
		public object ActiveVM
		{
			get => this.activeVM;
			set { this.SetProperty(ref this.activeVM, value); }
		}


		public bool IsRightClickShred { get; set; }

		bool _isRecycleBinShred;
		public bool IsRecycleBinShred
		{
			get => this._isRecycleBinShred;
			set { this.SetProperty(ref this._isRecycleBinShred, value); }
		}


		public void ResetSelection()
		{
			// Called when returning from results, so the next run starts from an empty list and no
			// selection.
			this.SelectVM.FilesToShred.Clear();
			this.SelectVM.SelectedItems.Clear();
		}

		public bool ShouldShowUpdateAfterOperation { get; set; }
	}
}
