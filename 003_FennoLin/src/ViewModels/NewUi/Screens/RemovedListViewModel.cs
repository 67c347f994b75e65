/*
 * "What was removed" for one clean run: a row per thing removed or fixed (category, name, how many
 * and how much, where) and a row per thing found but left as it was, with why. From builds it from
 * a clean tally's lines; the category titles, sizes and reasons come from the caller's wording.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Prism.Mvvm;
using Services;
using Services.Localization;

namespace FennoLin.ViewModels.NewUi.Screens
{
    // One thing removed, fixed or left.
    public class RemovedListRow
    {
        public string Category { get; set; }
        public string Name { get; set; }
        public string Detail { get; set; }
        public string Where { get; set; }
    }

    public class RemovedListViewModel : BindableBase
    {
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public ICommand BackCommand { get; set; }
        public List<RemovedListRow> Removed { get; set; } = new List<RemovedListRow>();
        public List<RemovedListRow> NotRemoved { get; set; } = new List<RemovedListRow>();
        public string RemovedHeader { get { return Removed.Count == 0 ? Loc.T("Scan.Complete.NothingRemoved") : Loc.P("Scan.Removed.Header.Removed", Removed.Count); } }
        public string NotRemovedHeader { get { return Loc.P("Scan.Removed.Header.NotRemoved", NotRemoved.Count); } }
        public bool HasNotRemoved { get { return NotRemoved.Count > 0; } }

        /// <summary>
        /// The rows of a run. A thing that was already gone when the clean reached it is left out of
        /// the "not removed" rows: nothing was missed there. A skip's note follows its reason.
        /// </summary>
        public static RemovedListViewModel From(List<CleanTally.Line> removed, List<CleanTally.Skip> notRemoved,
            Func<string, string> catTitle, Func<long, string> bytes, Func<CleanSkipReason, string> reason)
        {
            var vm = new RemovedListViewModel();
            foreach (var l in removed ?? new List<CleanTally.Line>())
                vm.Removed.Add(new RemovedListRow
                {
                    Category = catTitle(l.Key), Name = l.Name, Where = l.Where,
                    Detail = l.Bytes > 0 ? Loc.P("Scan.Complete.SizeAndItems", l.Count, bytes(l.Bytes)) : Loc.P("Scan.Complete.Removed", l.Count),
                });
            foreach (var s in (notRemoved ?? new List<CleanTally.Skip>()).Where(s => s.Reason != CleanSkipReason.AlreadyClean))
                vm.NotRemoved.Add(new RemovedListRow
                {
                    Category = catTitle(s.Key), Name = s.Name, Where = s.Where,
                    Detail = string.IsNullOrEmpty(s.Note) ? reason(s.Reason) : Loc.F("Scan.Removed.WhyNote", reason(s.Reason), s.Note),
                });
            return vm;
        }
    }
}
