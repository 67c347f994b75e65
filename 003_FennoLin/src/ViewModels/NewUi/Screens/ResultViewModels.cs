/*
 * Backs the scan screens: detail rows with three-state tick boxes, a category detail page that
 * counts ticked rows, and the scanning card with its category grid. ResultDetailRow turns a tick
 * on a locked row into no tick, and folds its partial flag into CheckState. ResultDetailViewModel
 * reads IsChecked across SelectableRows to work out SelectAll and SelectedOf. While a bulk tick
 * runs, a _settingAll flag holds back refreshes so the page updates once at the end.
 * ScanningViewModel keeps one Categories list and splits it into free and Pro lists each time they
 * are read. Each screen model has a CreateSample that fills the page with fixed numbers and
 * localized labels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using Services.Localization;
using Services.Utils;
using FennoLin.ViewModels.NewUi.Live;
using FennoLin.Views.NewUi;

namespace FennoLin.ViewModels.NewUi.Screens
{
    // One line on a category's detail page. A row with Children opens up
    // to show them; a locked row can never be ticked.
    public class ResultDetailRow : BindableBase
    {
        /// <summary>
        /// Only matters through CheckState, which returns null while this is set, whatever
        /// _isChecked holds.
        /// </summary>
        private bool _isPartial;
        private bool _reported;
        private bool _expanded;
        /// <summary>
        /// Rows start ticked.
        /// </summary>
        private bool _isChecked = true;

        /// <summary>
        /// Opaque payload; ShowIgnore only checks whether it is an IList.
        /// </summary>
        public object Data { get; set; }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                // A tick on a locked row is turned into false instead of being rejected, so
                // SelectAll's bulk tick leaves locked rows off. SetProperty returns false when the
                // stored value doesn't change, so CheckState is re-announced only on a real
                // change.
                if (IsLocked && value) value = false;
                if (SetProperty(ref _isChecked, value)) RaisePropertyChanged("CheckState");
            }
        }

        public bool IsLocked { get; set; }
        public bool CanSelect { get { return !IsLocked; } }

        // Why a locked row can't be ticked; hidden when empty.
        public string LockedNote { get; set; }
        public bool HasLockedNote { get { return !string.IsNullOrEmpty(LockedNote); } }

        public bool IsPartial
        {
            get { return _isPartial; }
            set { if (SetProperty(ref _isPartial, value)) RaisePropertyChanged("CheckState"); }
        }

        // Three-state box: null while only some of the children are ticked.
        public bool? CheckState
        {
            get
            {
                if (_isPartial) return null;
                return _isChecked;
            }
            set
            {
                // A null coming back from the box counts as unticked, so clicking an indeterminate
                // box clears the row.
                bool ticked = value.GetValueOrDefault();
                // Partial is cleared first, so any later read of CheckState reports the plain
                // tick.
                _isPartial = false;
                // When the tick already matches, IsChecked wouldn't change and would raise
                // nothing, so the box is told directly to leave its null state. For example, a
                // partial row with _isChecked true that gets set to true re-announces all three
                // properties, and CheckState now reads true.
                if (_isChecked == ticked)
                {
                    RaisePropertyChanged("IsPartial");
                    RaisePropertyChanged("CheckState");
                    RaisePropertyChanged("IsChecked");
                    return;
                }
                // Goes through the IsChecked setter, so the locked-row rule and the CheckState
                // notice both apply.
                IsChecked = ticked;
            }
        }

        /// <summary>
        /// Hands the ticked and total counts of a group to ResultRows.GroupBox and returns its pair
        /// unchanged.
        /// </summary>
        public static Tuple<bool, bool> GroupState(int ticked, int total)
        {
            return ResultRows.GroupBox(ticked, total);
        }

        public string Name { get; set; }
        public string Path { get; set; }
        public string Items { get; set; }
        public string Size { get; set; }

        public List<ResultDetailRow> Children { get; set; }
        /// <summary>
        /// A null list and an empty list both count as no children; this feeds ShowIgnore and
        /// ShowNotSpyware.
        /// </summary>
        public bool HasChildren { get { return Children != null && Children.Count > 0; } }

        /// <summary>
        /// Ignore shows only on a plain leaf: NoIgnore is off, there are no Children, and Data is
        /// not a list of items.
        /// </summary>
        public bool ShowIgnore { get { return !NoIgnore && !HasChildren && !(Data is System.Collections.IList); } }
        public bool NoIgnore { get; set; }

        public Services.Reputation.DetectionRef Detection { get; set; }

        public bool Reported
        {
            get { return _reported; }
            set
            {
                // ShowNotSpyware is raised even when the value is unchanged, since it reads
                // _reported; marking a row reported hides that button.
                SetProperty(ref _reported, value);
                RaisePropertyChanged("ShowNotSpyware");
            }
        }

        /// <summary>
        /// Needs a Detection, no report yet and no Children; ReferenceEquals compares references
        /// whatever operators DetectionRef defines.
        /// </summary>
        public bool ShowNotSpyware { get { return !ReferenceEquals(Detection, null) && !_reported && !HasChildren; } }

        public bool IsExpanded
        {
            get { return _expanded; }
            set
            {
                // Arrow is derived from IsExpanded, so it has to be re-announced here for the
                // glyph to flip.
                SetProperty(ref _expanded, value);
                RaisePropertyChanged("Arrow");
            }
        }

        public string Arrow { get { return IsExpanded ? "▾" : "▸"; } }

        public ICommand ToggleCommand
        {
            // A new command on each read; running it flips IsExpanded, which in turn updates
            // Arrow.
            get { return new DelegateCommand(() => IsExpanded = !IsExpanded); }
        }

        public string ChildrenMore { get; set; }
        public bool IsChild { get; set; }
        public bool HasPath { get { return !string.IsNullOrEmpty(Path); } }
    }

    // A category's detail page: what was found, how much of it is ticked,
    // and the buttons to clean, ignore or report it.
    public class ResultDetailViewModel : BindableBase
    {
        /// <summary>
        /// True only while the SelectAll setter loops, so any RefreshSelectAll call made during
        /// that loop does nothing.
        /// </summary>
        private bool _settingAll;
        private bool _alwaysInclude;

        public string Title { get; set; }
        public string Count { get; set; }
        public string Description { get; set; }
        public string More { get; set; }
        public string SelectedSummary { get; set; }

        public ICommand BackCommand { get; set; }
        public ICommand CleanCommand { get; set; }
        public ICommand IgnoreCommand { get; set; }
        public ICommand NotSpywareCommand { get; set; }

        public List<ResultDetailRow> SelectableRows { get; set; }
        /// <summary>
        /// The select-all box appears only with two or more selectable rows.
        /// </summary>
        public bool ShowSelectAll { get { return SelectableRows != null && SelectableRows.Count > 1; } }

        // Ticked when all rows are, empty when none, null in between.
        public bool? SelectAll
        {
            get
            {
                // A null or empty list reads as unticked, never as the in-between state. With 3
                // rows, 2 ticked gives null, 3 gives true and 0 gives false.
                if (SelectableRows == null || SelectableRows.Count == 0) return false;
                int ticked = SelectableRows.Count(r => r.IsChecked);
                if (ticked == SelectableRows.Count) return true;
                if (ticked == 0) return false;
                return null;
            }
            set
            {
                // The flag is cleared in finally, so a row that throws can't leave every later
                // refresh switched off.
                _settingAll = true;
                try
                {
                    // A null from the box becomes false, so clicking an indeterminate select-all
                    // unticks every row. Locked rows stay off, so ticking all of 4 rows where one
                    // is locked reads back as null.
                    foreach (ResultDetailRow row in SelectableRows ?? new List<ResultDetailRow>())
                        row.IsChecked = value.GetValueOrDefault();
                }
                finally
                {
                    _settingAll = false;
                }
                // One refresh after the loop, once the guard is down.
                RefreshSelectAll();
            }
        }

        public string SelectedOf
        {
            get
            {
                if (SelectableRows == null) return null;
                // The ticked count and the total both go through Loc.N before filling the
                // localized format; 2 ticked of 5 fills its two slots with 2 and 5.
                return Loc.F("Scan.Detail.SelectedOf", Loc.N(SelectableRows.Count(r => r.IsChecked)), Loc.N(SelectableRows.Count));
            }
        }

        // Rows call this when a tick changes; skipped while SelectAll is
        // setting them all at once.
        public void RefreshSelectAll()
        {
            // Skipped while SelectAll is setting every row, so the page isn't re-read once per
            // row.
            if (_settingAll) return;
            RaisePropertyChanged("SelectAll");
            RaisePropertyChanged("SelectedOf");
        }

        public bool ShowAlwaysInclude { get; set; }

        public bool AlwaysInclude
        {
            get { return _alwaysInclude; }
            set
            {
                // The callback runs only when the value really changes and a handler is set, so
                // setting the same value twice calls it once.
                if (SetProperty(ref _alwaysInclude, value) && AlwaysIncludeChanged != null)
                    AlwaysIncludeChanged(value);
            }
        }

        public Action<bool> AlwaysIncludeChanged { get; set; }

        public static ResultDetailViewModel CreateSample(bool pro)
        {
            // Fixed sample figures. SelectableRows is left unset, so the select-all box stays
            // hidden on the sample page.
            const long total = 4831838208L;
            var vm = new ResultDetailViewModel
            {
                Title = NewUiController.CatName("junk"),
                Description = NewUiController.CatDescription("junk"),
                Count = Loc.P("Scan.Detail.CountSize", 1736, NewUiController.FormatBytes(total)),
                More = Loc.P("Scan.Detail.MoreItems", 1629),
                SelectedSummary = ResultRows.SelectedSummary(total, NewUiController.FormatBytes(total), 17569)
            };
            // Each tuple is a category key, a folder, a file count and a byte size; the key picks
            // the localized name under Scan.Category.Type.
            var samples = new[]
            {
                Tuple.Create("WindowsTemporaryFiles", "C:\\Users\\Dana\\AppData\\Local\\Temp", 842, 2254438400L),
                Tuple.Create("RecycleBinFiles", "C:\\$Recycle.Bin", 57, 1289748480L),
                Tuple.Create("WindowsLogFiles", "C:\\Windows\\Logs", 312, 671088640L),
                Tuple.Create("WindowsMemoryDumpFiles", "C:\\Windows\\Minidump", 4, 325058560L),
                Tuple.Create("ThumbnailCache", "C:\\Users\\Dana\\AppData\\Local\\Microsoft\\Windows\\Explorer", 28, 125829120L),
                Tuple.Create("RecentDocuments", "C:\\Users\\Dana\\AppData\\Roaming\\Microsoft\\Windows\\Recent", 214, 1048576L),
                Tuple.Create("ChromeInternetCache", "C:\\Users\\Dana\\AppData\\Local\\Google\\Chrome\\User Data\\Default\\Cache", 131, 29360128L),
                Tuple.Create("EdgeInternetCache", "C:\\Users\\Dana\\AppData\\Local\\Microsoft\\Edge\\User Data\\Default\\Cache", 52, 14680064L)
            };
            // Rows already holds a list from its initializer, which runs before the object
            // initializer, so Add is valid here.
            foreach (var s in samples)
                vm.Rows.Add(new ResultDetailRow
                {
                    Name = Loc.T("Scan.Category.Type." + s.Item1),
                    Path = s.Item2,
                    Items = Loc.P("Scan.Detail.Files", s.Item3),
                    Size = NewUiController.FormatBytes(s.Item4)
                });
            return vm;
        }

        /// <summary>
        /// Created empty with each instance; these are the rows shown on the page, apart from
        /// SelectableRows, which drives the tick counts.
        /// </summary>
        public List<ResultDetailRow> Rows { get; set; } = new List<ResultDetailRow>();
        public bool ShowColumns { get; set; } = true;
        public bool ShowSafeLine { get; set; } = true;
    }

    // One category on the scan's progress card.
    public class ScanCategoryRow : BindableBase
    {
        private string _name, _state, _count;
        private bool _pro;
        private string _detail;

        public string Name
        {
            get { return _name; }
            set { SetProperty(ref _name, value); }
        }

        // "done" = ticked, "active" = being looked at now, "pending" = waiting.
        public string State
        {
            get { return _state; }
            // ShowCount depends on both State and Count, so both setters re-announce it.
            set { if (SetProperty(ref _state, value)) RaisePropertyChanged("ShowCount"); }
        }

        // What the scan found here, once it's done: "1,736" files, "Windows
        // Activated", "2 PCI devices without drivers". The old .pg-rs column.
        public string Count
        {
            get { return _count; }
            set { if (SetProperty(ref _count, value)) RaisePropertyChanged("ShowCount"); }
        }

        // Pro-only groups (Holes, Antivirus, Firewall, Spyware) render with a
        // PRO badge instead of a count until Pro unlocks them.
        public bool IsPro
        {
            get { return _pro; }
            set { SetProperty(ref _pro, value); }
        }

        // A line under the category while it is being read. Off the cards
        // until it says something.
        public string Detail
        {
            get { return _detail; }
            set { if (SetProperty(ref _detail, value)) RaisePropertyChanged("ShowDetail"); }
        }
        public bool ShowDetail { get { return !string.IsNullOrEmpty(Detail); } }
        /// <summary>
        /// A pending row hides its Count even when one is set; done and active rows show it once it
        /// isn't empty.
        /// </summary>
        public bool ShowCount { get { return (State == "done" || State == "active") && !string.IsNullOrEmpty(Count); } }
    }

    // Scan.html a4Prog: ring + current check, eight-step strip, category grid.
    public class ScanningViewModel : BindableBase
    {
        private double _pct;
        private string _cur, _detail, _found, _folder;

        public List<ScanCategoryRow> Categories
        {
            get { return _cats; }
            set
            {
                // Only replacing the whole list re-announces the split lists. Adding rows to the
                // current list raises nothing, so bindings pick up the change only when they read
                // again.
                if (SetProperty(ref _cats, value)) { RaisePropertyChanged("FreeCategories"); RaisePropertyChanged("ProCategories"); RaisePropertyChanged("HasProCategories"); }
            }
        }

        public List<ScanCategoryRow> FreeCategories
        {
            // FindAll builds a new list on every read, so each binding gets its own snapshot of
            // the shared _cats; a null list reads as empty.
            get { return (_cats ?? new List<ScanCategoryRow>()).FindAll(c => !c.IsPro); }
        }

        public List<ScanCategoryRow> ProCategories
        {
            get { return (_cats ?? new List<ScanCategoryRow>()).FindAll(c => c.IsPro); }
        }

        /// <summary>
        /// Runs the filter again on every call.
        /// </summary>
        public bool HasProCategories { get { return ProCategories.Count > 0; } }

        // The ring's middle and bar.
        public double Percent
        {
            get { return _pct; }
            set { SetProperty(ref _pct, value); }
        }

        // Design's .pg-cur text: "Scanning Applications..." The category
        // translated, not the step's raw English.
        public string CurrentCategory
        {
            get { return _cur; }
            set { SetProperty(ref _cur, value); }
        }

        // The italic line under it in Design's .pg-detail: "Checking 312
        // apps for leftovers." Empty renders as nothing, so a step that
        // passes its name alone keeps exactly how it looked.
        public string CurrentDetail
        {
            get { return _detail; }
            set { SetProperty(ref _detail, value); }
        }

        // "9,728" in .pg-found's "9,728 files found so far".
        public string FoundSoFar
        {
            get { return _found; }
            set { SetProperty(ref _found, value); }
        }

        // The {0}-free pieces around that number, so the card line keeps
        // reading naturally in languages that put the count somewhere else.
        public string FoundBefore
        {
            get { return FoundPart(true); }
        }

        public string FoundAfter
        {
            get { return FoundPart(false); }
        }

        private static string FoundPart(bool before)
        {
            // The translation is looked up on every read, so both pieces follow the current
            // language.
            string h = Services.Localization.Loc.T("Scan.Scanning.FoundSoFar");
            // Only the first {0} is used. For "{0} files found so far", before is "" and after is
            // " files found so far"; the +3 skips the three characters of the placeholder. With no
            // placeholder, the whole text goes before and after is empty.
            int at = h.IndexOf("{0}", StringComparison.Ordinal);
            if (at < 0) return before ? h : "";
            return before ? h.Substring(0, at) : h.Substring(at + 3);
        }

        // The folder being measured right now.
        public string CurrentFolder
        {
            get { return _folder; }
            set { SetProperty(ref _folder, value); }
        }

        // 1-8 for the Design .pg-step strip.
        public int Step
        {
            // Starts at 1 from the field's initializer; the setter stores whatever value it is
            // given.
            get { return _step; }
            set { SetProperty(ref _step, value); }
        }

        // True once the deleting has started.
        public bool IsCleaning { set; get; }

        public ICommand CancelCommand { get; set; }

        // Same category table the Live path paints, so blend and screenshot
        // agree about which rows are tinted.
        public static ScanningViewModel CreateSample(bool pro)
        {
            // CatName is used as a delegate, so each category key below maps to its localized
            // name.
            Func<string, string> cat = NewUiController.CatName;
            var c = new ScanningViewModel
            {
                Percent = 30,
                CurrentCategory = Loc.F("Scan.Scanning.Current", cat("software")),
                CurrentDetail = NewUiController.ScanMessage("software"),
                FoundSoFar = Loc.N(9728)
            };
            // These rows are added to the list _cats already holds, bypassing the Categories
            // setter, so no change notices fire while the sample is built.
            c.Categories.Add(new ScanCategoryRow { Name = cat("junk"), State = "done", Count = Loc.N(1736) });
            c.Categories.Add(new ScanCategoryRow { Name = cat("cookies"), State = "done", Count = Loc.N(7685) });
            c.Categories.Add(new ScanCategoryRow { Name = cat("registry"), State = "done", Count = Loc.N(307) });
            c.Categories.Add(new ScanCategoryRow { Name = cat("software"), State = "active" });
            foreach (string k in new[] { "drivers", "dlls", "sysopt", "netopt" })
                c.Categories.Add(new ScanCategoryRow { Name = cat(k), State = "pending" });
            // With pro, these four rows get IsPro false and land in FreeCategories, so all twelve
            // rows are free and HasProCategories is false. Without pro, they make up
            // ProCategories.
            foreach (string k in new[] { "holes", "antivirus", "firewall", "spyware" })
                c.Categories.Add(new ScanCategoryRow { Name = cat(k), State = "pending", IsPro = !pro });
            return c;
        }
        /// <summary>
        /// These auto-properties raise no change notice, so their values have to be in place before
        /// the view binds; the constructor supplies them.
        /// </summary>
        public string PercentLabel { set; get; }
        public string Heading { set; get; }
        public bool CanCancel { set; get; }
        // Design a4Prog's step strip and found-so-far line.
        public bool ShowSteps { set; get; }
        public bool ShowFound { set; get; }
        /// <summary>
        /// Field initializers run before the constructor and any object initializer, which is why
        /// CreateSample can Add to Categories straight away.
        /// </summary>
        private List<ScanCategoryRow> _cats = new List<ScanCategoryRow>();
        private int _step = 1;

        /// <summary>
        /// Labels are read from localization once, here, and the step strip, found line and cancel
        /// button all start visible.
        /// </summary>
        public ScanningViewModel()
        {
            PercentLabel = Loc.T("Scan.Scanning.Scanned");
            Heading = Loc.T("Scan.Scanning.Heading");
            CanCancel = true;
            ShowSteps = true;
            ShowFound = true;
        }
    }
}
