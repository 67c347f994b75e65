/*
 * Shows the hosts file's lines and lets the user select, toggle or delete them, or open the file
 * in Notepad, through commands. The constructor runs Init, which reads the file's location,
 * existence and lines from IHostsFileToolsService and wraps each line in a HostsFileLine carrying
 * its zero-based position. SelectedLines is filled by the view or by SelectAll, and its changes
 * re-evaluate the delete and toggle commands. Toggle and delete pass each selected index to the
 * service one call at a time, then rebuild Lines from the lines the last call returns.
 */
namespace FennoLin.ViewModels
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows.Input;
    using Prism.Commands;
    using Services.Interfaces.AdvancedTools;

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
            // Subscribing here lets the delete and toggle commands become enabled or disabled as
            // soon as the selection becomes non-empty or empty.
            this.SelectedLines.CollectionChanged += this.SelectedLines_CollectionChanged;

            this.NavigateBackCommand = this.CreateNavigationCommand<AdvancedToolsViewModel>();
            this.DeleteLinesCommand = new DelegateCommand(this.DeleteLines, () => this.SelectedLines.Count > 0 && this.HostsFileExists);
            this.ToggleLinesCommand = new DelegateCommand(this.ToggleLines, () => this.SelectedLines.Count > 0 && this.HostsFileExists);
            this.SelectAllCommand = new DelegateCommand(this.SelectAll, () => this.HostsFileExists);
            this.OpenInNotepadCommand = new DelegateCommand(this.OpenHostsFileInNotePad, () => this.HostsFileExists);

            this.Init();
        }

        private void SelectedLines_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            ((DelegateCommandBase)this.DeleteLinesCommand).RaiseCanExecuteChanged();
            ((DelegateCommandBase)this.ToggleLinesCommand).RaiseCanExecuteChanged();
        }

        protected override void Init()
        {
            base.Init();

            this.HostsFileLocation = _hostsFileToolsService.GetHostsFileLocation();
            // These properties have plain auto setters, so bound views only learn the new value
            // through this explicit notification.
            this.OnPropertyChanged(() => this.HostsFileLocation);

            this.HostsFileExists = _hostsFileToolsService.HostsFileExists();
            this.OnPropertyChanged(() => this.HostsFileExists);

            this.LoadHostsFileContent();
        }

        private void LoadHostsFileContent()
        {
            this.Lines.Clear();
            this.Lines.AddRange(CreateHostsFileLineList(_hostsFileToolsService.GetLines()));
        }

        private void SelectAll()
        {
            this.SelectedLines.Clear();
            this.SelectedLines.AddRange(this.Lines);
        }

        private void ToggleLines()
        {
            IEnumerable<string> lines = null;
            // Indices come from HostsFileLine.Index and are sorted ascending, and ToList fixes the
            // set before any service call. Each call returns the file's lines, and only the last
            // result is kept to rebuild Lines.
            foreach (int index in this.SelectedLines.Select(sl => sl.Index).OrderBy(i => i).ToList())
            {
                lines = _hostsFileToolsService.ToggleLines(index, 1);
            }

            this.Lines.Clear();
            this.Lines.AddRange(CreateHostsFileLineList(lines));
        }

        private void DeleteLines()
        {
            IEnumerable<string> lines = null;
            foreach (int index in this.SelectedLines.Select(sl => sl.Index).OrderByDescending(i => i).ToList())
            {
                lines = _hostsFileToolsService.DeleteLines(index, 1);
            }

            this.Lines.Clear();
            this.Lines.AddRange(CreateHostsFileLineList(lines));
        }

        private void OpenHostsFileInNotePad()
        {
            _hostsFileToolsService.OpenHostsFileInNotePad();
        }

        private IList<HostsFileLine> CreateHostsFileLineList(IEnumerable<string> lines)
        {
            List<HostsFileLine> list = new List<HostsFileLine>();

            // Index is the line's zero-based position, so ["a", "b"] becomes (0, "a") and (1,
            // "b"). The toggle and delete commands send this value to the service.
            for (int i = 0; i < lines.Count(); i++)
            {
                list.Add(new HostsFileLine { Index = i, Content = lines.ElementAt(i) });
            }

            return list;
        }
    }

    /// <summary>
    /// Pairs the text of one hosts file line with its position in the list it was built from.
    /// </summary>
    public class HostsFileLine
    {
        public int Index { get; set; }
        public string Content { get; set; }
    }
}
