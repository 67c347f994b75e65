/*
 * The Rescue Center's removed list: the entries restored (undone) and those gone for good, newest
 * first. A row not restored yet offers Undo, which hands its rescue id to the undo command; "Fix your
 * settings" hands the name of the window to bring forward once Options is open on its Rules section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using Services.Localization;

namespace FennoLin.ViewModels.NewUi.Screens
{
    // One removed entry.
    public class RemovedItemRow
    {
        public string Id { get; set; }
        public string What { get; set; }
        public string How { get; set; }
        public string When { get; set; }
        public bool Undone { get; set; }
        public bool GoneForGood { get; set; }
        /// <summary>Only an entry with an id that is not restored yet can be undone.</summary>
        public bool CanUndo { get { return !Undone && Id != null; } }
        public string State { get { return Loc.T(Undone ? "Options.Rescue.Removed.Restored" : "Options.Rescue.Removed.GoneForGood"); } }
    }

    public class RemovedItemsViewModel : BindableBase
    {
        public RemovedItemsViewModel(List<(string Id, string Title, string How, DateTime When, bool Undone, bool GoneForGood)> removed,
            DelegateCommand<string> undo, DelegateCommand<string> fixSettings)
        {
            Rows = (removed ?? new List<(string, string, string, DateTime, bool, bool)>())
                .OrderByDescending(r => r.When)
                .Select(r => new RemovedItemRow
                {
                    Id = r.Id, What = r.Title, How = r.How,
                    When = LocDates.MonthDayTime(r.When.ToLocalTime()),
                    Undone = r.Undone, GoneForGood = r.GoneForGood,
                }).ToList();
            UndoCommand = undo;
            FixSettingsCommand = fixSettings;
        }

        public List<RemovedItemRow> Rows { get; private set; }
        public string Title { get { return Loc.T("Options.Rescue.Removed.Title"); } }
        public string Count { get { return Rows.Count == 0 ? Loc.T("Options.Rescue.Removed.None") : Loc.P("Options.Rescue.Removed.Count", Rows.Count); } }
        /// <summary>Takes a row's Id.</summary>
        public ICommand UndoCommand { get; private set; }
        /// <summary>Takes the name of the window to bring forward.</summary>
        public ICommand FixSettingsCommand { get; private set; }
    }
}
