/*
 * Holds the installed-program list for the uninstaller page and works out what is shown from it.
 * Setting Programs, Search or SortIndex reruns Apply. Apply filters on name and publisher, then
 * sorts by the chosen index, or keeps the incoming order while KeepGivenOrder holds and no sort
 * has been picked. The full list, also exposed as AllRows, is never reordered. Find and Remove
 * look a row up by name and publisher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Prism.Mvvm;

namespace FennoLin.ViewModels.NewUi.Screens
{
    /// <summary>One program on the list. <see cref="Data"/> is the underlying item.
    /// Size and date arrive as the words the user sees; <see cref="SizeBytes"/> and
    /// <see cref="InstalledAt"/> are the numbers behind them, for sorting biggest-first and
    /// newest-first. Both are zero / null when the scan did not say — sample rows never did.</summary>
    public class ProgramRow
    {
        public object Data { get; set; }
        public string Name { get; set; }
        public string Publisher { get; set; }
        public string Size { get; set; }
        public string Installed { get; set; }
        public long SizeBytes { get; set; }
        /// <summary>
        /// Null means unknown; the date sorts place such rows after every dated one.
        /// </summary>
        public DateTime? InstalledAt { get; set; }
        public DateTime? LastUsedAt { get; set; }
        /// <summary>The install folder, shown under the name.</summary>
        public string Detail { get; set; }
        public bool IsChecked { get; set; }
        /// <summary>The last-use words, filled in once the evidence gives a known answer.</summary>
        public string LastUsed { get; set; }
    }

    public class UninstallerViewModel : BindableBase
    {
        private List<ProgramRow> _all = new List<ProgramRow>();
        private string _search;
        /// <summary>
        /// Any other value falls back to the name sort.
        /// </summary>
        private int _sort;        // 0 = name, 1 = biggest, 2 = newest, 3 = least recently used
        private List<ProgramRow> _shown;
        private bool _userSorted; // once they pick one, their word stands over the given order

        public string Search
        {
            get { return _search; }
            set { _search = value; Apply(); }
        }

        public bool DeepClean { get; set; } = true; // the checkbox the mockup ships ticked

        public int SortIndex
        {
            get { return _sort; }
            // Any assignment ends the given order for good, even one that repeats the current
            // index.
            set { _sort = value; _userSorted = true; Apply(); }
        }

        /// <summary>Keeps the given order until the user picks a sort.</summary>
        public bool KeepGivenOrder { get; set; }
        /// <summary>
        /// Hands out the unfiltered list itself, not a copy.
        /// </summary>
        public List<ProgramRow> AllRows { get { return _all; } }

        /// <summary>What the view shows: the search box's matches, in the chosen order.</summary>
        /// <remarks>
        /// Biggest-first groups the programs nothing measured (zero bytes) at the bottom in one
        /// unreadable run, so the ones the user can actually compare lead. Newest-first uses the
        /// same rule for dates nothing recorded.
        /// </remarks>
        private void Apply()
        {
            var source = _all.Where(r => ListTools.Matches(_search, r.Name, r.Publisher));
            // For sort 3, rows last used a year ago, three months ago and never come out in that
            // order: the first key puts dated rows ahead, then the oldest use leads. LINQ ordering
            // is stable, so sample rows, with zero sizes and no dates, keep their written order
            // under sorts 1 to 3.
            _shown = (KeepGivenOrder && !_userSorted
                ? source
                : _sort == 1
                    ? source.OrderByDescending(r => r.SizeBytes)
                    : _sort == 2
                        ? source.OrderByDescending(r => r.InstalledAt ?? DateTime.MinValue)
                        : _sort == 3
                            ? source.OrderBy(r => r.LastUsedAt.HasValue ? 0 : 1).ThenBy(r => r.LastUsedAt)
                            : source.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase)).ToList();
            RaisePropertyChanged("Programs");
        }

        public List<ProgramRow> Programs
        {
            // Before Apply first runs this returns the full list itself, so CreateSample's Add
            // calls go straight into it with no filtering or notification.
            get { return _shown ?? _all; }
            set { _all = value ?? new List<ProgramRow>(); Apply(); }
        }

        /// <summary>The row whose name and publisher give this key, shown or filtered out; null when it is gone.</summary>
        public ProgramRow Find(string key)
        {
            return _all.FirstOrDefault(r => KeyOf(r) == key);
        }

        /// <summary>Takes the rows with this key off the list and redraws what is shown.</summary>
        public void Remove(string key)
        {
            if (_all.RemoveAll(r => KeyOf(r) == key) > 0) Apply();
        }

        /// <summary>Name and publisher joined by '|': "Viewer" by "Acme" is "Viewer|Acme", no publisher "Viewer|".</summary>
        private static string KeyOf(ProgramRow r)
        {
            return r.Name + "|" + (r.Publisher ?? "");
        }

        public ICommand BackCommand { get; set; }
        public ICommand UninstallCommand { get; set; }
        public ICommand ForceCommand { get; set; }

        // Sample programs with sizes and install dates.
        public static UninstallerViewModel CreateSample(bool pro)
        {
            // Each string splits into name, publisher, size words and install words; SizeBytes and
            // the date fields stay zero and null.
            var vm = new UninstallerViewModel();
            foreach (var r in new[] {
                "Adobe Creative Cloud|Adobe Inc.|3.8 GB|Jun 2024",
                "Microsoft Teams|Microsoft Corp.|412 MB|Jan 2025",
                "Spotify|Spotify AB|287 MB|Mar 2025",
                "iTunes|Apple Inc.|524 MB|Aug 2023",
                "Steam|Valve Corp.|1.2 GB|Nov 2024",
                "Zoom Workplace|Zoom Video|198 MB|Feb 2026",
                "McAfee WebAdvisor|McAfee LLC|89 MB|Dec 2023",
                "Cortana|Microsoft Corp.|56 MB|Oct 2024",
                "Java 8 Update 371|Oracle Corp.|312 MB|Sep 2023"})
            {
                var p = r.Split('|');
                vm.Programs.Add(new ProgramRow { Name = p[0], Publisher = p[1], Size = p[2], Installed = p[3] });
            }
            return vm;
        }
    }
}
