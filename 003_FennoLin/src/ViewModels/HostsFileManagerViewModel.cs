/*
 * Shows the hosts file as a list of numbered lines and lets the user select, comment out, delete
 * or open them. Init asks IHostsFileToolsService for the file's location and whether it exists,
 * then loads its lines. Changes to SelectedLines re-evaluate whether the delete and toggle
 * commands are enabled. Toggle and delete send the service each selected index in turn, one
 * line at a time. The list is then rebuilt from the lines the service returns, so the
 * view always shows the service's result rather than an edited local copy.
 */
using Services;
using Services.Interfaces;
using Services.Interfaces.AdvancedTools;
using Microsoft.Practices.ServiceLocation;
using Prism.Commands;
using Prism.Interactivity.InteractionRequest;
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using FennoLin.Interactions;
using FennoLin.Interfaces;

namespace FennoLin.ViewModels
{
    public class HostsFileManagerViewModel : NavigationAwareViewModel
    {
        private readonly IHostsFileToolsService _hostsFileToolsService;

        public string HostsFileLocation { get; private set; }
        public bool HostsFileExists { get; private set; }
        public ICommand NavigateBackCommand { get; private set; }
        public DelegateCommand DeleteLinesCommand { get; private set; }
        public DelegateCommand ToggleLinesCommand { get; private set; }
        public ICommand SelectAllCommand { get; private set; }
        public ICommand OpenInNotepadCommand { get; private set; }

        public ObservableCollection<HostsFileLine> Lines { get; private set; }
        public ObservableCollection<HostsFileLine> SelectedLines { get; private set; }
        public ObservableCollection<int> FirstSelectedIndex { get; private set; }

        public HostsFileManagerViewModel(IHostsFileToolsService hostsFileToolsService)
        {
            _hostsFileToolsService = hostsFileToolsService;
            this.Lines = new ObservableCollection<HostsFileLine>();
            this.SelectedLines = new ObservableCollection<HostsFileLine>();
            // Delete and toggle depend on the selection count, so both commands must re-query
            // CanExecute whenever lines are added to or removed from the selection.
            this.SelectedLines.CollectionChanged += SelectedLines_CollectionChanged;
            this.NavigateBackCommand = this.CreateNavigationCommand<AdvancedToolsViewModel>();
            // Both commands stay disabled until at least one line is selected and the file existed
            // when Init ran.
            this.DeleteLinesCommand = new DelegateCommand(DeleteLines, () => SelectedLines.Count > 0 && HostsFileExists);
            this.ToggleLinesCommand = new DelegateCommand(ToggleLines, () => SelectedLines.Count > 0 && HostsFileExists);
            this.SelectAllCommand = new DelegateCommand(SelectAll, () => HostsFileExists);
            this.OpenInNotepadCommand = new DelegateCommand(OpenHostsFileInNotePad, () => HostsFileExists);
            this.Init();
        }

        private void SelectedLines_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            this.DeleteLinesCommand.RaiseCanExecuteChanged();
            this.ToggleLinesCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Runs once from the constructor. HostsFileExists is read only here, so command
        /// availability reflects the file's state when the view model was built.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            this.HostsFileLocation = this._hostsFileToolsService.GetHostsFileLocation();
            this.OnPropertyChanged(() => this.HostsFileLocation);
            this.HostsFileExists = this._hostsFileToolsService.HostsFileExists();
            this.OnPropertyChanged(() => this.HostsFileExists);
            this.LoadHostsFileContent();
        }

        private void LoadHostsFileContent()
        {
            this.Lines.Clear();
            // Lines is filled in place rather than replaced, because its setter is private and
            // raises no change notification, so bindings keep watching this same instance.
            this.Lines.AddRange(this.CreateHostsFileLineList(this._hostsFileToolsService.GetLines()));
        }

        private void SelectAll()
        {
            // Clearing first keeps lines from appearing twice when some were already selected.
            this.SelectedLines.Clear();
            this.SelectedLines.AddRange(this.Lines);
        }

        private void ToggleLines()
        {           
            // CanExecute ensures the selection is not empty, so lines is set. For example,
            // selected indexes 4 and 2 give the service (2, 1) and then (4, 1).
            IEnumerable<string> lines = null;
            foreach (int index in this.SelectedLines.Select(sl => sl.Index).OrderBy(i => i).ToList())
            {
                lines = this._hostsFileToolsService.ToggleLines(index, 1);
            }
           
            // The displayed lines are replaced by the file content the service returns after
            // toggling, so indexes are renumbered from zero.
            this.Lines.Clear();
            this.Lines.AddRange(this.CreateHostsFileLineList(lines));
        }

        private void DeleteLines()
        {
            IEnumerable<string> lines = null;
            foreach (int index in this.SelectedLines.Select(sl => sl.Index).OrderByDescending(i => i).ToList())
            {
                lines = this._hostsFileToolsService.DeleteLines(index, 1);
            }

            this.Lines.Clear();
            this.Lines.AddRange(this.CreateHostsFileLineList(lines));
        }

        private void OpenHostsFileInNotePad()
        {
            this._hostsFileToolsService.OpenHostsFileInNotePad();
        }

        /// <summary>
        /// Each line's Index is its zero-based position in the sequence. For example, ["a", "b"]
        /// becomes (0, "a") and (1, "b"). These positions are the values later passed back to the
        /// service.
        /// </summary>
        private IList<HostsFileLine> CreateHostsFileLineList(IEnumerable<string> lines)
        {
            var resultLines = new List<HostsFileLine>();
            for (int i = 0; i < lines.Count(); i++)
            {
                resultLines.Add(new HostsFileLine
                    {
                     Index = i,
                     Content = lines.ElementAt(i),
                    });
            }
            return resultLines;
        }      
    }

    /// <summary>
    /// Index is the zero-based position of the line in the most recent load. Toggle and delete use
    /// it to find the lowest selected line.
    /// </summary>
    public class HostsFileLine
    {
        public int Index { get; set; }

        public string Content { get; set; }
    }
}
