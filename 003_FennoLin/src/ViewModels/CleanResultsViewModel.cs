/*
 * The clean results tab of the scan-and-repair screen: one row per category of what the last clean
 * removed, with the number of locations (found items) removed there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prism.Mvvm;
using Services.Models;

namespace FennoLin.ViewModels
{
    public class CleanResultRow
    {
        public string Category { get; set; }
        public int Locations { get; set; }
    }

    public class CleanResultsViewModel : BindableBase
    {
        private readonly Func<IEnumerable<ErrorModel>> _errors;
        private List<CleanResultRow> _rows = new List<CleanResultRow>();

        public CleanResultsViewModel(Func<IEnumerable<ErrorModel>> errors)
        {
            _errors = errors;
        }

        public List<CleanResultRow> Rows
        {
            get { return _rows; }
            private set { SetProperty(ref _rows, value); }
        }

        /// <summary>Counts again, by category, the items the fixer marked as removed.</summary>
        public void UpdateCleanStat()
        {
            Rows = (_errors() ?? Enumerable.Empty<ErrorModel>())
                .SelectMany(e => (IEnumerable<IErrorItem>)e.Items ?? Enumerable.Empty<IErrorItem>())
                .Where(i => i.ItemState == FixItemEntryState.Fixed)
                .GroupBy(i => i.Category)
                .Select(g => new CleanResultRow { Category = g.Key, Locations = g.Count() })
                .ToList();
        }
    }
}
