/*
 * Tracks which of four advanced tool tabs is selected, using one boolean per tab. The file
 * shredder tab is selected when the view model is created. The toggle command first clears every
 * flag, then sets the one that matches its string key, so with a known key exactly one tab ends up
 * selected. CurrentToolViewModel is stored and raises change notification, but nothing in this
 * class assigns it.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using System.Windows.Input;
using FennoLin.Interfaces.ViewModels;

namespace FennoLin.ViewModels
{
    public class AdvancedToolsViewModel : BindableBase, IAdvancedToolsViewModel
    {

        #region fields

        private object _curentToolViewModel;
        private bool fileShredderSelected;
        private bool _driveShredSelected;
        private bool _advancedSystemReportSelected;
        private bool _processManagerSelected;

        private DelegateCommand<string> _toggleSelectedTabCommand;

        #endregion

        #region constructors

        public AdvancedToolsViewModel()
        {
            // Setting the property rather than the field raises change notification, so the
            // shredder tab is shown as selected from the start.
            this.FileShredderSelected = true;
        }

        #endregion

        #region properties

        public object CurrentToolViewModel
        {
            get { return this._curentToolViewModel; }
            set { SetProperty(ref _curentToolViewModel, value); }
        }

        public bool FileShredderSelected
        {
            get { return fileShredderSelected; }
            set { SetProperty(ref fileShredderSelected, value); }
        }

        public bool DriveShredSelected
        {
            get { return _driveShredSelected; }
            set { SetProperty(ref _driveShredSelected, value); }
        }
        
        public bool AdvancedSystemReportSelected
        {
            get { return _advancedSystemReportSelected; }
            set { SetProperty(ref _advancedSystemReportSelected, value); }
        }

        public bool ProcessManagerSelected
        {
            get { return this._processManagerSelected; }
            set { this.SetProperty(ref this._processManagerSelected, value); }
        }
        
        #endregion

        #region commands

        public ICommand ToggleSelectedTabCommand
        {
            // The command is created on first access and cached, so every binding receives the
            // same instance.
            get { return this._toggleSelectedTabCommand ?? (this._toggleSelectedTabCommand = new DelegateCommand<string>(this.ExecuteToggleSelectedTabCommand)); }
        }

        private void ExecuteToggleSelectedTabCommand(string prop)
        {
            // All four flags are cleared before one is set, so two tabs are never selected
            // together. Bindings briefly see every tab as false.
            this.FileShredderSelected = false;
            this.DriveShredSelected = false;
            this.ProcessManagerSelected = false;
            this.AdvancedSystemReportSelected = false;
            // For example, "drive" leaves only DriveShredSelected true. A null or unrecognised key
            // matches no case and leaves every tab unselected.
            switch (prop)
            {
                case "shred":
                    this.FileShredderSelected = true;
                    break;
                case "drive":
                    this.DriveShredSelected = true;
                    break;
                case "process":
                    this.ProcessManagerSelected = true;
                    break;
                case "report":
                    this.AdvancedSystemReportSelected = true;
                    break;
            }
        }
        #endregion
    }
}
