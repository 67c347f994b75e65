/*
 * Holds one mode's detail page: headline stats, a table of found applications with keep switches,
 * a section of facts with a second app list, automatic and level options, and a user-managed
 * keep-running list. Most values are plain properties the caller sets once. Those that can change
 * later raise notifications, and the setters of the lists and flags that derived values read also
 * re-raise NothingToDo, HasApps, HasList and HasSection. Sample builds a filled instance from
 * localized strings and fixed figures.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Prism.Mvvm;
using Services.Localization;
using FennoLin.Views.NewUi;

namespace FennoLin.ViewModels.NewUi.Screens
{
    /// <summary> One application the mode found, with whether it is being kept. </summary>
    public class ModeAppRow : BindableBase
    {
        /// <summary> What the row is made of, so the off switch next to it closes the same thing. </summary>
        public object Data { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public string What { get; set; }
        public string Memory { get; set; }
        public string Cpu { get; set; }
        /// <summary>
        /// Gates the keep switch together with KeptEverywhere.
        /// </summary>
        public bool CanKeep { get; set; }

        /// <summary> Kept for every mode, so there is nothing to decide here. </summary>
        public bool KeptEverywhere { get; set; }
        /// <summary>
        /// For example, CanKeep true with KeptEverywhere true gives false, so the switch is
        /// disabled for apps already kept everywhere.
        /// </summary>
        public bool KeepEnabled => CanKeep && !KeptEverywhere;

        private bool _keep;
        /// <summary>
        /// Raises a change so the switch binding updates; nothing in this class reacts to it.
        /// </summary>
        public bool Keep { get => _keep; set => SetProperty(ref _keep, value); }
    }

    /// <summary> One thing the mode does to the PC. </summary>
    public class ModeFact
    {
        /// <summary>
        /// Already localized and formatted by the caller, as Sample does with Loc.F.
        /// </summary>
        public string Text { get; set; }
        /// <summary> A promise the mode cannot keep. </summary>
        public bool Warn { get; set; }
        /// <summary> Not an action, only an explanation of the run above. </summary>
        public bool Label { get; set; }
        public string Tooltip { get; set; }
    }

    /// <summary> One mode, opened for reading. </summary>
    public class ModeDetailViewModel : BindableBase
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Subtitle { get; set; }

        public string Icon { get; set; }
        public string Color { get; set; }
        public string Tint { get; set; }

        public ICommand BackCommand { get; set; }

        /// <summary> Whether the PC is already in this mode, which turns the button around. </summary>
        public bool On { get => _on; set => SetProperty(ref _on, value); }
        private bool _on;

        /// <summary> What putting the PC back just did, printed where the button was. </summary>
        public string Result { get => _result; set { SetProperty(ref _result, value); RaisePropertyChanged(nameof(HasResult)); } }
        private string _result;
        /// <summary>
        /// A null or empty Result both count as no result; the Result setter re-raises this on
        /// every assignment.
        /// </summary>
        public bool HasResult => !string.IsNullOrEmpty(_result);

        /// <summary>
        /// The stat value fields are declared further down, with a dash placeholder shown until
        /// real figures arrive.
        /// </summary>
        private string _statSleepLabel;
        private string _statCpuLabel;
        private string _statCloseLabel;
        private bool _hasClose;
        private bool _showWhat;
        private string _sectionTitle;
        private string _listTitle;
        private bool _showGameReport;
        private bool _auto;
        private int _levelIndex;

        /// <summary>
        /// Each stat has separate value and label properties so the label can be pluralized for its
        /// figure, as Sample does with Loc.P.
        /// </summary>
        public string StatSleep { get => _statSleep; set => SetProperty(ref _statSleep, value); }
        public string StatSleepLabel { get => _statSleepLabel; set => SetProperty(ref _statSleepLabel, value); }
        public string StatCpu { get => _statCpu; set => SetProperty(ref _statCpu, value); }
        public string StatCpuLabel { get => _statCpuLabel; set => SetProperty(ref _statCpuLabel, value); }
        public string StatClose { get => _statClose; set => SetProperty(ref _statClose, value); }
        public string StatCloseLabel { get => _statCloseLabel; set => SetProperty(ref _statCloseLabel, value); }
        /// <summary>
        /// Controls whether the close stat is shown.
        /// </summary>
        public bool HasClose { get => _hasClose; set => SetProperty(ref _hasClose, value); }
        public string StatNote { get; set; }

        /// <summary>
        /// The setter also raises WhatWidth, which depends on this flag.
        /// </summary>
        public bool ShowWhat { get => _showWhat; set { SetProperty(ref _showWhat, value); RaisePropertyChanged(nameof(WhatWidth)); } }
        /// <summary>
        /// The column is 210 units wide when shown and zero when hidden, so the grid collapses it
        /// without a separate visibility binding.
        /// </summary>
        public GridLength WhatWidth => _showWhat ? new GridLength(210) : new GridLength(0);

        public string KeepSub { get; set; }
        public string RestoreText { get; set; }

        /// <summary>
        /// Re-raises NothingToDo so the empty message does not appear while the list is still
        /// loading.
        /// </summary>
        public bool Loading { get => _loading; set { SetProperty(ref _loading, value); RaisePropertyChanged(nameof(NothingToDo)); } }
        /// <summary>
        /// Replacing the list re-raises both derived flags that read it.
        /// </summary>
        public List<ModeAppRow> Apps { get => _apps; set { SetProperty(ref _apps, value); RaisePropertyChanged(nameof(NothingToDo)); RaisePropertyChanged(nameof(HasApps)); } }
        /// <summary>
        /// True only after loading ends with Apps null or empty: Loading true with zero apps gives
        /// false; Loading false with zero apps gives true.
        /// </summary>
        public bool NothingToDo => !_loading && (_apps == null || _apps.Count == 0);
        public bool HasApps => _apps != null && _apps.Count > 0;
        public string OnPcSub { get; set; }

        public string SectionTitle { get => _sectionTitle; set => SetProperty(ref _sectionTitle, value); }
        /// <summary>
        /// The setter raises HasSection because that flag reads _facts.
        /// </summary>
        public List<ModeFact> Facts { get => _facts; set { SetProperty(ref _facts, value); RaisePropertyChanged(nameof(HasSection)); } }

        public string ListTitle { get => _listTitle; set => SetProperty(ref _listTitle, value); }
        /// <summary>
        /// Raises HasList and HasSection, both of which read _list.
        /// </summary>
        public List<ModeAppRow> List { get => _list; set { SetProperty(ref _list, value); RaisePropertyChanged(nameof(HasList)); RaisePropertyChanged(nameof(HasSection)); } }
        public bool HasList => _list != null && _list.Count > 0;

        /// <summary>
        /// The section shows if any one of the three has content; no facts and an empty list with
        /// ShowGameReport true still gives true.
        /// </summary>
        public bool HasSection => (_facts != null && _facts.Count > 0) || HasList || ShowGameReport;

        /// <summary>
        /// These three setters are the only places that raise HasSection, so changing the lists in
        /// place does not update it.
        /// </summary>
        public bool ShowGameReport { get => _showGameReport; set { SetProperty(ref _showGameReport, value); RaisePropertyChanged(nameof(HasSection)); } }
        public bool GameReportIsFree { get; set; }
        public ICommand OpenGameReportCommand { get; set; }

        public string AutoText { get; set; }
        /// <summary>
        /// Checked against null only.
        /// </summary>
        public bool HasAuto => AutoText != null;
        public bool Auto { get => _auto; set => SetProperty(ref _auto, value); }

        public string ManualNote { get; set; }
        /// <summary>
        /// Checked against null only, like HasAuto.
        /// </summary>
        public bool HasManualNote => ManualNote != null;

        public bool ShowLevel { get; set; }
        public int LevelIndex { get => _levelIndex; set => SetProperty(ref _levelIndex, value); }
        /// <summary>
        /// The list is get-only and is filled in place by the caller, with no change notification.
        /// </summary>
        public List<string> Levels { get; } = new List<string>();

        /// <summary>
        /// Defaults to true.
        /// </summary>
        public bool CanSwitch { get; set; } = true;

        /// <summary>
        /// An observable collection, so rows the user adds or removes show up in the list view.
        /// </summary>
        public ObservableCollection<KeepRow> KeepRunning { get; } = new ObservableCollection<KeepRow>();
        /// <summary>
        /// True when the collection has no rows.
        /// </summary>
        public bool KeepEmpty => KeepRunning.Count == 0;

        public ModeDetailViewModel()
        {
            KeepRunning.CollectionChanged += (s, e) => RaisePropertyChanged(nameof(KeepEmpty));
        }

        public ICommand AddKeepCommand { get; set; }
        public ICommand RemoveKeepCommand { get; set; }

        public static readonly int[] LevelValues = { 10, 20, 30, 40, 50 };

        private string _statSleep = "–";
        private string _statCpu = "–";
        private string _statClose = "–";
        /// <summary>
        /// Starts true, so NothingToDo stays false until the caller clears Loading.
        /// </summary>
        private bool _loading = true;
        /// <summary>
        /// The lists start empty rather than null, so HasApps, HasList and HasSection begin false
        /// without null errors.
        /// </summary>
        private List<ModeAppRow> _apps = new List<ModeAppRow>();
        private List<ModeFact> _facts = new List<ModeFact>();
        private List<ModeAppRow> _list = new List<ModeAppRow>();

        /// <summary>
        /// Builds a design-time page: six items put to sleep, two closed, four found apps with one
        /// already kept, two facts and three kept apps. Loading is false, so NothingToDo evaluates
        /// to false against the four rows.
        /// </summary>
        public static ModeDetailViewModel Sample(string key)
        {
            var m = new ModeDetailViewModel
            {
                Key = key, Name = Loc.T("Optimize.Modes.Focus.Name"), Subtitle = Loc.T("Optimize.Modes.Focus.Sub"),
                Icon = "M12 3 a9 9 0 1 0 .001 0 Z M12 7 a5 5 0 1 0 .001 0 Z M12 11 a1 1 0 1 0 .001 0 Z",
                Color = Palette.Hex("#3B82F6"), Tint = Palette.Hex("#EFF4FF"), Loading = false,
                StatSleep = "6", StatSleepLabel = Loc.P("Optimize.Modes.Detail.Stat.Sleep", 6),
                StatCpu = Loc.F("Tools.Format.Percent", 4), StatCpuLabel = Loc.T("Optimize.Modes.Detail.Stat.Cpu"),
                StatClose = "2", StatCloseLabel = Loc.P("Optimize.Modes.Detail.Stat.Close", 2), HasClose = true,
                ShowWhat = true,
                Apps = new List<ModeAppRow>
                {
                    new ModeAppRow { Name = "Discord", What = Loc.T("Optimize.Modes.Detail.What.Sleep"), Memory = "412 MB", Cpu = "1.2%", CanKeep = true },
                    new ModeAppRow { Name = "OneDrive", What = Loc.T("Optimize.Modes.Detail.What.Sleep"), Memory = "96 MB", Cpu = "0.4%", CanKeep = true },
                    new ModeAppRow { Name = "Steam", What = Loc.P("Optimize.Modes.Detail.What.CloseSleep", 2), Memory = "388 MB", Cpu = "0.9%", CanKeep = true },
                    new ModeAppRow { Name = "Spotify", What = Loc.T("Optimize.Modes.Detail.What.Kept"), Memory = "240 MB", Cpu = "0.6%", CanKeep = true, Keep = true }
                },
                SectionTitle = Loc.T("Optimize.Modes.Detail.Focus.Title"), ListTitle = Loc.T("Optimize.Modes.Detail.Focus.Keeps"),
                Facts = new List<ModeFact>
                {
                    new ModeFact { Text = Loc.F("Optimize.Modes.Detail.Focus.Pauses", Loc.F("Optimize.Modes.Detail.List.Two",
                        Loc.T("Optimize.Modes.Detail.Svc.WindowsUpdate"), Loc.T("Optimize.Modes.Detail.Svc.Store"))) },
                    new ModeFact { Text = Loc.T("Optimize.Modes.Detail.Focus.NoRestart") }
                },
                List = new List<ModeAppRow>
                {
                    new ModeAppRow { Name = "Visual Studio Code", Memory = "1.1 GB" },
                    new ModeAppRow { Name = "Windows Terminal", Memory = "84 MB" },
                    new ModeAppRow { Name = "Docker Desktop", Memory = "620 MB" }
                },
                StatNote = Loc.T("Optimize.Modes.Detail.Stat.Note.Focus"),
                ManualNote = Loc.T("Optimize.Modes.Focus.Manual")
            };
            // These three strings use m.Name, so they are set after the initializer has assigned
            // it.
            m.OnPcSub = Loc.F("Optimize.Modes.Detail.OnPc.Sub", m.Name);
            m.KeepSub = Loc.F("Optimize.Modes.Detail.Keep.Sub", m.Name);
            m.RestoreText = Loc.F("Optimize.Modes.Detail.Restore", m.Name);
            return m;
        }
    }
}
