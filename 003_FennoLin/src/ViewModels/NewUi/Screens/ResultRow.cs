/*
 * One category row of the scan results screen: its key (Data), name, state and texts, its tick
 * box, and the retry and second actions a row that could not be checked offers. The Is... flags
 * are read from the state, so setting State redraws every one of them.
 */
using Prism.Commands;
using Prism.Mvvm;
using Services.Utils;

namespace FennoLin.ViewModels.NewUi.Screens
{
    public class ResultRow : BindableBase
    {
        private static readonly string[] StateFlags =
            { "IsFound", "IsClean", "IsNotChecked", "IsOptional", "IsSeparate", "IsPro", "IsOpenable", "IsSelectable" };

        /// <summary>The category key ("junk", "cookies", ...).</summary>
        public string Data { get; set; }

        private string _name;
        public string Name { get { return _name; } set { SetProperty(ref _name, value); } }

        private ResultRowState _state;
        public ResultRowState State
        {
            get { return _state; }
            set { if (SetProperty(ref _state, value)) foreach (var p in StateFlags) RaisePropertyChanged(p); }
        }

        private string _description;
        public string Description { get { return _description; } set { SetProperty(ref _description, value); } }

        private string _items;
        public string Items { get { return _items; } set { SetProperty(ref _items, value); } }

        private string _size;
        public string Size { get { return _size; } set { SetProperty(ref _size, value); } }

        private bool _isChecked;
        public bool IsChecked { get { return _isChecked; } set { SetProperty(ref _isChecked, value); } }

        /// <summary>A software row whose updates can be ticked on their own.</summary>
        private bool _selectableSeparate;
        public bool SelectableSeparate
        {
            get { return _selectableSeparate; }
            set { if (SetProperty(ref _selectableSeparate, value)) RaisePropertyChanged("IsSelectable"); }
        }

        /// <summary>Found items, also when the watchdog cut the check short.</summary>
        public bool IsFound { get { return _state == ResultRowState.Found || _state == ResultRowState.Cut; } }
        public bool IsClean { get { return _state == ResultRowState.Clean; } }
        public bool IsNotChecked { get { return _state == ResultRowState.NotChecked; } }
        public bool IsOptional { get { return _state == ResultRowState.Optional; } }
        /// <summary>Software updates, installed apart from the clean or offered with it.</summary>
        public bool IsSeparate { get { return _state == ResultRowState.Separate || _state == ResultRowState.ProgramCandidate; } }
        /// <summary>A Pro-only check on a Free copy.</summary>
        public bool IsPro { get { return _state == ResultRowState.NotOffer; } }
        /// <summary>Rows with something behind them; a Pro row opens the upgrade.</summary>
        public bool IsOpenable { get { return IsFound || IsSeparate || IsOptional || IsPro; } }
        /// <summary>Whether the tick box takes part in the clean.</summary>
        public bool IsSelectable { get { return IsFound || IsOptional || _selectableSeparate; } }

        private bool _canRetry;
        public bool CanRetry { get { return _canRetry; } set { SetProperty(ref _canRetry, value); } }

        private string _retryLabel;
        public string RetryLabel { get { return _retryLabel; } set { SetProperty(ref _retryLabel, value); } }

        private DelegateCommand _retryCommand;
        public DelegateCommand RetryCommand { get { return _retryCommand; } set { SetProperty(ref _retryCommand, value); } }

        private string _secondLabel;
        public string SecondLabel
        {
            get { return _secondLabel; }
            set { SetProperty(ref _secondLabel, value); }
        }

        private DelegateCommand _secondCommand;
        public DelegateCommand SecondCommand
        {
            get { return _secondCommand; }
            set { SetProperty(ref _secondCommand, value); }
        }
    }
}
