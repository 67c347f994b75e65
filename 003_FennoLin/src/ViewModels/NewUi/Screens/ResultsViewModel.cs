/*
 * Holds the scan results screen and keeps every number on it in step with the rows' tick boxes.
 * Rows in Categories are sorted by key and flags into ready, choice, not-checked and clean lists.
 * Build groups the ready and choice rows into up to four tiles. Recompute then redraws the row
 * texts, totals, summary lines and tile values from per-row numbers supplied through UseNumbers.
 * BuildTiles and UseNumbers must both have run before a tick reaches the tiles, and
 * BeginBatch/EndBatch fold a run of changes into one recompute. CreateSample builds the same
 * screen from fixed counts and sizes, using its own recalc in place of UseNumbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prism.Commands;
using Prism.Mvvm;
using Services.Utils;
using static Services.Utils.ResultRows;
using FennoLin.ViewModels.NewUi.Live;

namespace FennoLin.ViewModels.NewUi.Screens
{
    /// <summary>
    /// The scan results screen. It is filled from the real scan (Categories, what the scanner
    /// found), or from a built-in sample through CreateSample.
    /// </summary>
    public class ResultsViewModel : BindableBase
    {
        /// <summary>
        /// Read only by Build. When set, the security tile is built even with no rows and always
        /// names all three checks. It raises no notification, so it must be set before BuildTiles.
        /// </summary>
        public bool IsPro { get; set; }
        /// <summary>The issue count, with the sentence around it split so the number can be shown on its own.</summary>
        public string IssueCount { get; set; }
        /// <summary>
        /// Together with IssueCount these rebuild the full sentence. None of the three raise change
        /// notifications, so SetIssueCount must run before the view reads them.
        /// </summary>
        public string IssueBefore { get; set; }
        public string IssueAfter { get; set; }
        /// <summary>
        /// Example: say N gives "1,234" and the sentence reads "Found 1,234 issues". Then at is 6,
        /// IssueBefore is "Found " and IssueAfter is " issues".
        /// </summary>
        public void SetIssueCount(int total, int notChecked = 0)
        {
            IssueCount = Services.Localization.Loc.N(total);
            // The separator and the pluralisation stay with the language. The sentence is
            // cut at the number so the number keeps its own colour, no matter how a
            // language puts the words.
            var full = Services.Localization.Loc.P("Scan.Results.Found", total);
            // The first ordinal match is used, so the number must appear in the sentence in
            // exactly the form N produced.
            var at = full.IndexOf(IssueCount, System.StringComparison.Ordinal);
            // When the sentence does not contain the number, the whole sentence goes before it and
            // the number is blanked, so it is not shown twice.
            if (at < 0) { IssueBefore = full; IssueAfter = ""; IssueCount = ""; }
            else { IssueBefore = full.Substring(0, at); IssueAfter = full.Substring(at + IssueCount.Length); }
            // This is appended even when the number was not found, in which case IssueAfter starts
            // empty.
            if (notChecked > 0) IssueAfter += " · " + Services.Localization.Loc.P("Scan.Results.PartsNotChecked", notChecked);
        }

        /// <summary>
        /// Starts true, so the items-safe line can show before the first recompute sets it.
        /// </summary>
        private bool _hasSelection = true;
        public bool HasSelection
        {
            get { return _hasSelection; }
            // ShowItemsSafe reads this field, so a change here has to re-raise it.
            set { if (SetProperty(ref _hasSelection, value)) RaisePropertyChanged("ShowItemsSafe"); }
        }
        private string _subtitle;

        public string Subtitle { get { return _subtitle; } set { SetProperty(ref _subtitle, value); } }

        /// <summary>Tells the view that the row lists and their groupings have changed.</summary>
        public void RaiseRowsChanged()
        {
            // Categories and every list derived from it are rebuilt on each get and raise nothing
            // themselves. Call this after Categories is filled or changed so the view rereads
            // them. Tiles and ScopeLine are not in this list; BuildTiles raises those.
            foreach (var p in new[] { "Categories", "ReadyRows", "ChoiceRows", "NotCheckedRows",
                "ClearRows", "HasReady", "HasChoice", "HasNotChecked", "ClearFolds", "ClearLine", "ClearVisible", "ClearToggleText" }) RaisePropertyChanged(p);
        }

        private string _selectedSummary;
        public string SelectedSummary { get { return _selectedSummary; } set { SetProperty(ref _selectedSummary, value); } }
        /// <summary>
        /// The row's Data carries its category key. Data that is not a string gives a null key, and
        /// such a row is never a choice row.
        /// </summary>
        private static string KeyOf(ResultRow r) { return r.Data as string; }
        /// <summary>
        /// Software and drivers rows go to ChoiceRows; every other found key goes to ReadyRows.
        /// </summary>
        private static readonly HashSet<string> ChoiceKeys =
            new HashSet<string>(new[] { "software", "drivers" });
        /// <summary>
        /// A plain list with no notification of its own; see RaiseRowsChanged.
        /// </summary>
        public List<ResultRow> Categories { get; set; } = new List<ResultRow>();
        /// <summary>
        /// Rows Recompute has already subscribed to, so each row gets one IsChecked handler. That
        /// handler is never removed.
        /// </summary>
        private readonly HashSet<ResultRow> _watched = new HashSet<ResultRow>();
        /// <summary>
        /// A row that is neither clean nor not checked falls into exactly one of ready or choice,
        /// by its key. A row flagged both clean and not checked appears in NotCheckedRows and
        /// ClearRows. Each get builds a new list.
        /// </summary>
        public List<ResultRow> ReadyRows
        {
            get { return Categories.Where(r => !ChoiceKeys.Contains(KeyOf(r)) && !r.IsClean && !r.IsNotChecked).ToList(); }
        }
        public List<ResultRow> ChoiceRows
        {
            get { return Categories.Where(r => ChoiceKeys.Contains(KeyOf(r)) && !r.IsClean && !r.IsNotChecked).ToList(); }
        }
        public List<ResultRow> NotCheckedRows
        {
            get { return Categories.Where(r => r.IsNotChecked).ToList(); }
        }
        public List<ResultRow> ClearRows
        {
            get { return Categories.Where(r => r.IsClean).ToList(); }
        }
        public bool HasReady { get { return ReadyRows.Count > 0; } }
        public bool HasChoice { get { return ChoiceRows.Count > 0; } }
        public bool HasNotChecked { get { return NotCheckedRows.Count > 0; } }
        /// <summary>
        /// One clean row is always shown. Two or more fold behind the show/hide toggle.
        /// </summary>
        public bool ClearFolds { get { return ClearRows.Count >= 2; } }
        /// <summary>
        /// The count is formatted before going into the heading, so it follows the language's
        /// number format.
        /// </summary>
        public string ClearLine { get { return Services.Localization.Loc.F("Scan.Results.Group.Clear", Services.Localization.Loc.N(ClearRows.Count)); } }
        private bool _showClear;
        public bool ShowClear
        {
            get { return _showClear; }
            set { if (SetProperty(ref _showClear, value)) { RaisePropertyChanged("ClearVisible"); RaisePropertyChanged("ClearToggleText"); } }
        }
        /// <summary>
        /// Examples: no clean rows gives false; one clean row gives true; three clean rows with
        /// _showClear false gives false.
        /// </summary>
        public bool ClearVisible { get { return ClearRows.Count > 0 && (!ClearFolds || _showClear); } }
        public string ClearToggleText { get { return Services.Localization.Loc.T(_showClear ? "Scan.Results.Hide" : "Scan.Results.Show"); } }
        public System.Windows.Input.ICommand ToggleClearCommand
        {
            // Goes through the ShowClear setter, so ClearVisible and ClearToggleText are raised as
            // well.
            get { return new DelegateCommand(() => ShowClear = !ShowClear); }
        }
        /// <summary>
        /// Raises no notification; ShowMorePro reads it.
        /// </summary>
        public bool ShowFreeLimit { get; set; }

        private string _freeUp;
        /// <summary>
        /// HasFreeUp and NoFreeUp derive from _freeUp, so both are raised only when the line really
        /// changes.
        /// </summary>
        public string FreeUpLine { get { return _freeUp; } set { if (SetProperty(ref _freeUp, value)) { RaisePropertyChanged("HasFreeUp"); RaisePropertyChanged("NoFreeUp"); } } }
        public bool NoFreeUp { get { return !HasFreeUp; } }
        public bool HasFreeUp { get { return !string.IsNullOrEmpty(_freeUp); } }
        private string _itemsSafe;
        public string ItemsSafeLine
        {
            get { return _itemsSafe; }
            set { if (SetProperty(ref _itemsSafe, value)) RaisePropertyChanged("ShowItemsSafe"); }
        }
        /// <summary>
        /// Depends on two fields, which is why both HasSelection and ItemsSafeLine raise it.
        /// </summary>
        public bool ShowItemsSafe { get { return HasSelection && !string.IsNullOrEmpty(_itemsSafe); } }

        /// <summary>
        /// These commands are assigned from outside; this class only exposes them.
        /// </summary>
        public System.Windows.Input.ICommand BackCommand { get; set; }
        public System.Windows.Input.ICommand CleanCommand { get; set; }
        public System.Windows.Input.ICommand OpenCategoryCommand { get; set; }
        private string _spaceValue;
        public string SpaceValue { get { return _spaceValue; } set { SetProperty(ref _spaceValue, value); } }
        private string _issuesValue;
        public string IssuesValue { get { return _issuesValue; } set { SetProperty(ref _issuesValue, value); } }

        // The categories sort themselves into buckets. What is one bucket is not another,
        // so the window shows a tile per bucket holding only its own results.
        private List<ResultTile> _tiles = new List<ResultTile>();
        /// <summary>
        /// A null assignment becomes an empty list. OpenTile, HasOpenTile and OpenRows are all
        /// derived from this list, so RaiseOpen refreshes them together.
        /// </summary>
        public List<ResultTile> Tiles
        {
            get { return _tiles; }
            set { _tiles = value ?? new List<ResultTile>(); RaisePropertyChanged("Tiles"); RaisePropertyChanged("TileCount"); RaiseOpen(); }
        }
        private void RaiseOpen()
        {
            RaisePropertyChanged("OpenTile");
            RaisePropertyChanged("HasOpenTile");
            RaisePropertyChanged("OpenRows");
        }
        /// <summary>
        /// Never below 1: an empty tile list still reports 1.
        /// </summary>
        public int TileCount { get { return Math.Max(1, Tiles.Count); } }
        /// <summary>One tile is open at a time: the room goes to what is being looked at,
        /// and a long list still scrolls inside its box.</summary>
        public ResultTile OpenTile { get { return Tiles.FirstOrDefault(t => t.IsOpen); } }
        public bool HasOpenTile { get { return OpenTile != null; } }
        /// <summary>
        /// Gives an empty list when no tile is open, so the view never binds to null.
        /// </summary>
        public List<ResultRow> OpenRows { get { return OpenTile?.Rows ?? new List<ResultRow>(); } }

        public System.Windows.Input.ICommand ToggleTileCommand
        {
            get
            {
                // The parameter is the tile that was clicked. wasOpen is read before every tile is
                // closed. Clicking the open tile therefore closes it, and clicking another tile
                // leaves only that one open.
                return new DelegateCommand<ResultTile>(t =>
                {
                    if (t == null) return;
                    var wasOpen = t.IsOpen;
                    foreach (var other in Tiles) other.IsOpen = false;
                    t.IsOpen = !wasOpen;
                    RaisePropertyChanged("OpenTile"); RaisePropertyChanged("HasOpenTile"); RaisePropertyChanged("OpenRows");
                });
            }
        }

        /// <summary>
        /// How the page shares its room: with keepOpenTile false every tile closes, so no bucket
        /// takes the room and every row list shows again; showClear folds the clean rows out or in.
        /// </summary>
        public void Size(bool keepOpenTile, bool showClear)
        {
            if (!keepOpenTile) foreach (var t in Tiles) t.IsOpen = false;
            ShowClear = showClear;
            RaiseOpen();
        }

        /// <summary>Shows the page again from its rows: the view rereads the row lists, and the
        /// numbers and tiles are redone from the ticks.</summary>
        public void LoadPage()
        {
            RaiseRowsChanged();
            Recompute();
        }

        /// <summary>The short label a result carries on its tile, or the key itself when the
        /// category is unknown.</summary>
        public static string ShortName(string key)
        {
            // Looks the key up in NewUiController.Cats. An unknown key, or a category with no Id,
            // returns the key unchanged; otherwise the label is looked up by Id.
            var cat = NewUiController.Cats.FirstOrDefault(c => c.Key == key);
            return cat == null || cat.Id == null ? key : Services.Localization.Loc.T("Scan.Results.Tile.Short." + cat.Id);
        }

        /// <summary>Fills the tiles from what the scan actually brought: each bucket keeps its
        /// own heading, its own number and its own rows.</summary>
        public void BuildTiles(System.Func<ResultRow, long> bytes, System.Func<ResultRow, int> count, System.Func<long, string> format)
        {
            // Build reads OpenTile from the old tiles before this assignment replaces them, so the
            // same bucket stays open across a rebuild.
            Tiles = Build(bytes, count, format);
            RaisePropertyChanged("ScopeLine");
        }

        // Names what the clean will cover and what it leaves out, joined by the language's
        // own separator.
        public string ScopeLine
        {
            get
            {
                // Only tiles with HasBox take part; null means there is nothing to say. Example:
                // space and privacy included, updates left out with FoundCount 7. The line then
                // joins the Clean text naming space and privacy with the NotIncluded text carrying
                // the updates count.
                var tiles = Tiles.Where(t => t.HasBox).ToList();
                if (tiles.Count == 0) return null;
                var included = tiles.Where(t => t.Included).Select(t => t.ScopeName).ToList();
                // An excluded updates tile that found something is named by its count rather than
                // its scope name.
                var excluded = tiles.Where(t => !t.Included)
                    .Select(t => t.Key == "updates" && t.FoundCount > 0
                        ? Services.Localization.Loc.P("Scan.Results.Scope.UpdatesCount", t.FoundCount)
                        : t.ScopeName).ToList();
                // When nothing is included, the Nothing text takes the place of the clean list,
                // and any excluded list still follows.
                var line = included.Count == 0
                    ? Services.Localization.Loc.T("Scan.Results.Scope.Nothing")
                    : Services.Localization.Loc.F("Scan.Results.Scope.Clean", string.Join(Services.Localization.Loc.T("Scan.Results.Scope.Separator"), included));
                if (excluded.Count > 0) line += " " + Services.Localization.Loc.F("Scan.Results.Scope.NotIncluded", string.Join(Services.Localization.Loc.T("Scan.Results.Scope.Separator"), excluded));
                return line;
            }
        }

        /// <summary>
        /// Stores bytes and count as the whole-result figures UpdateTiles uses for tiles left out
        /// of the clean. The four buckets are always built in this fixed order.
        /// </summary>
        private List<ResultTile> Build(System.Func<ResultRow, long> bytes, System.Func<ResultRow, int> count, System.Func<long, string> format)
        {
            _foundBytes = bytes;
            _foundCount = count;
            // Taken from the tiles still in place, before they are replaced.
            var open = OpenTile == null ? null : OpenTile.Key;
            // Clean and not-checked rows are left out here. The only exception is the security
            // fallback below.
            var real = ReadyRows.Concat(ChoiceRows).ToList();
            var built = new List<ResultTile>();
            foreach (var key in new[] { "space", "privacy", "security", "updates" })
            {
                // Registry rows go last within their bucket. OrderBy is stable, so the other rows
                // keep their order in Categories.
                var rows = real.Where(r => ResultTile.GroupOf(KeyOf(r)) == key).OrderBy(r => KeyOf(r) == "registry" ? 1 : 0).ToList();
                // With nothing found, security falls back to its clean rows so the tile can still
                // name the checks that passed.
                if (rows.Count == 0 && key == "security")
                {
                    rows = Categories.Where(r => r.IsClean && ResultTile.GroupOf(KeyOf(r)) == key).ToList();
                }
                // Empty buckets are skipped, except security for Pro, which is built even with no
                // rows at all.
                if (rows.Count == 0 && !(key == "security" && IsPro)) continue;
                var names = rows.Select(r => ShortName(KeyOf(r))).ToList();
                // The check names go through ShortName, so duplicates are matched on the same
                // short labels as the rows.
                if (key == "security" && IsPro)
                {
                    // Pro always lists all three checks, whatever was found.
                    foreach (var guard in new[] { "antivirus", "firewall", "holes" })
                        if (!names.Contains(ShortName(guard))) names.Add(ShortName(guard));
                }
                // The space tile shows the formatted byte total. Every other tile shows the summed
                // count.
                var tile = new ResultTile
                {
                    Key = key,
                    Rows = rows,
                    Name = Services.Localization.Loc.T(key == "space" ? "Scan.Results.Tile.Space" : key == "privacy" ? "Scan.Results.Tile.Privacy" : key == "updates" ? "Scan.Results.Tile.Updates" : "Scan.Results.Tile.Security"),
                    Value = key == "space" ? format(rows.Sum(bytes)) : Services.Localization.Loc.N(rows.Sum(count)),
                    Detail = string.Join("\n", names)
                };
                // Example: software 5 and drivers 2 give two phrases joined by " · ". When both
                // are zero, CountLine is an empty string.
                if (key == "updates")
                {
                    var parts = new List<string>();
                    var soft = rows.Where(r => KeyOf(r) == "software").Sum(count);
                    var drivers = rows.Where(r => KeyOf(r) == "drivers").Sum(count);
                    if (soft > 0) parts.Add(Services.Localization.Loc.P("Scan.Results.Tile.Programs", soft));
                    if (drivers > 0) parts.Add(Services.Localization.Loc.P("Scan.Results.Tile.Drivers", drivers));
                    tile.CountLine = string.Join(" · ", parts);
                }
                // This is the whole found count regardless of ticks; ScopeLine reads it for an
                // excluded updates tile.
                tile.FoundCount = rows.Sum(count);
                tile.Owner = this;
                tile.Watch();
                // Including or leaving out a tile redraws the scope line and the numbers.
                tile.OnInclusionChanged = () => { RaisePropertyChanged("ScopeLine"); Recompute(); };
                // Reopens the bucket that was open before the rebuild. A bucket that no longer
                // exists leaves every tile closed.
                tile.IsOpen = tile.Key == open;
                built.Add(tile);
            }
            return built;
        }
        private System.Func<ResultRow, long> _foundBytes;
        private System.Func<ResultRow, int> _foundCount;

        /// <summary>True while changes are batched: the numbers are recomputed once, when the
        /// batch ends.</summary>
        public bool Batching { get; private set; }

        /// <summary>Runs once the whole batch is over.</summary>
        public System.Action BatchDone { get; set; }
        /// <summary>
        /// A plain flag, not a counter: the first EndBatch ends the batch however many BeginBatch
        /// calls came before it.
        /// </summary>
        public void BeginBatch()
        {
            Batching = true;
        }
        public void EndBatch()
        {
            // Without an open batch this returns at once, and BatchDone is not called.
            if (!Batching) return;
            Batching = false;
            // Recompute runs here only if something asked for it during the batch, and then
            // exactly once.
            if (_recomputeAfterBatch) { _recomputeAfterBatch = false; Recompute(); }
            if (BatchDone != null) BatchDone();
        }
        private bool _recomputeAfterBatch;

        /// <summary>The window is redone from every row's tick box and the scan's own word,
        /// which is what clicking a tick has to show. The numbers come from domain helpers, so
        /// they are not copied here into a second place to keep agreed.</summary>
        public void UseNumbers(System.Func<ResultRow, RowNumbers> numbers, System.Func<long, string> format, System.Func<Totals, Lines> lines)
        {
            // Until this is called, _numbers is null and Recompute does nothing.
            _numbers = numbers; _format = format; _lines = lines;
            Recompute();
        }
        private System.Func<ResultRow, RowNumbers> _numbers;
        private System.Func<long, string> _format;
        private System.Func<Totals, Lines> _lines;

        /// <summary>
        /// Every name, number, size and tile is recalculated before anything goes up. The
        /// screen has to say which row will be really cleaned, which ones are optional detail, and
        /// what is kept as backup.
        /// </summary>
        private bool _recomputing;
        public void Recompute()
        {
            // The batch check comes first, so a request made during a batch is remembered even
            // before UseNumbers has run.
            if (Batching) { _recomputeAfterBatch = true; return; }
            // _recomputing stops any nested call made while this one runs, such as one from a
            // handler reacting to the row or tile changes made below. That nested call is dropped,
            // not queued.
            if (_numbers == null || _recomputing) return;
            _recomputing = true;
            try
            {
                // Rows added to Categories later are hooked on the next recompute.
                foreach (var r in Categories)
                    if (_watched.Add(r)) r.PropertyChanged += (s, e) => { if (e.PropertyName == "IsChecked") Recompute(); };
                var rows = Categories.Select(r => new { Row = r, N = _numbers(r) }).ToList();
                // Items and size on every found row; optional rows show only what is ticked.
                foreach (var x in rows)
                {
                    // Example: Bytes is 500 MB and SelectedBytes is 200 MB. A ticked row shows 200
                    // MB; an unticked one shows 500 MB. A ticked row with no selected bytes falls
                    // back to the full size.
                    if (x.Row.IsFound && x.N.Shown > 0)
                    {
                        x.Row.Items = RowItems(x.Row.State, x.N.Shown, x.Row.IsChecked, x.N.Selected);
                        x.Row.Size = x.N.Bytes > 0 ? _format(x.Row.IsChecked && x.N.SelectedBytes > 0 ? x.N.SelectedBytes : x.N.Bytes) : null;
                    }
                    else if (x.Row.IsOptional)
                    {
                        // An optional row that is not found shows a count only while it is ticked
                        // and something is selected.
                        x.Row.Items = x.Row.IsChecked && x.N.Selected > 0 ? Services.Localization.Loc.N(x.N.Selected) : null;
                    }
                }
                var t = Sum(rows.Select(x => x.N));
                // Without a lines function, TotalLines builds the lines from the totals alone.
                var lines = _lines != null ? _lines(t) : TotalLines(t, _format, 0, new List<string>(), false);
                SelectedSummary = lines.Summary;
                HasSelection = t.SelectedCount > 0;
                FreeUpLine = lines.Headline;
                Subtitle = lines.Subtitle;
                SpaceValue = lines.Size;
                IssuesValue = lines.Count;
                ItemsSafeLine = Services.Localization.Loc.F("Scan.Results.ItemsSafe", Services.Localization.Loc.N(t.SelectedCount));
                // A row listed twice in Categories makes ToDictionary throw.
                var byRow = rows.ToDictionary(x => x.Row, x => x.N);
                // Tiles count only the ticked rows that can be cleaned.
                UpdateTiles(r => { RowNumbers x; return byRow.TryGetValue(r, out x) && x.Checked && x.Selectable ? x.SelectedBytes : 0; },
                    r => { RowNumbers x; return byRow.TryGetValue(r, out x) && x.Checked && x.Selectable ? x.Selected : 0; }, _format);
                // Inclusion and tile values may have changed, so the scope line is refreshed on
                // every pass.
                RaisePropertyChanged("ScopeLine");
            }
            finally
            {
                // The flag is cleared even if a step above throws, so later recomputes are not
                // blocked.
                _recomputing = false;
            }
        }

        /// <summary>Swap the tile numbers between the whole result and what the ticks have
        /// left, without rebuilding the hierarchy or saying it is "selected for cleaning"
        /// when nothing will really be cleaned.</summary>
        public void UpdateTiles(System.Func<ResultRow, long> selectedBytes, System.Func<ResultRow, int> selectedCount, System.Func<long, string> format)
        {
            // Only tile values change here; the tile list and its rows stay as Build made them.
            foreach (var tile in Tiles)
            {
                if (tile.Key == "updates") continue; // updates keep the numbers they were built with
                // A tile that cleaning nothing will touch shows what it holds, not what is
                // left of that under the ticks.
                var found = tile.NotIncluded && _foundBytes != null;
                // If Tiles was assigned without Build, the found functions are null and the ticked
                // figures are used instead. Example: a left-out space tile holding 1736 items
                // shows 1736 whatever is ticked.
                var bytes = found ? tile.Rows.Sum(_foundBytes) : tile.Rows.Sum(selectedBytes);
                var countVal = found ? tile.Rows.Sum(_foundCount) : tile.Rows.Sum(selectedCount);
                // The space tile gets a size plus an item count line. The other tiles show only a
                // count.
                if (tile.Key == "space") { tile.Value = format(bytes); tile.CountLine = Services.Localization.Loc.P("Scan.Results.Tile.Items", countVal); }
                else { tile.Value = Services.Localization.Loc.N(countVal); }
            }
        }
        /// <summary>
        /// Raises no notification. ShowMorePro derives from it and ShowFreeLimit, so both must be
        /// set before the view binds.
        /// </summary>
        public bool ShowSecurityLocked { get; set; }
        /// <summary>One row under the result window instead of one inside each minus group.</summary>
        public bool ShowMorePro { get { return ShowFreeLimit || ShowSecurityLocked; } }
        public System.Windows.Input.ICommand GetProCommand { get; set; }

        /// <summary>
        /// Each tuple holds key, item count, byte size, found flag, and a flag that becomes
        /// StateOf's first argument when not Pro. For free users, junk has no count, no size and is
        /// not found.
        /// </summary>
        public static ResultsViewModel CreateSample(bool pro)
        {
            // Values are counts and byte sizes, not display strings, which were locked to English.
            var data = new List<Tuple<string, int, long, bool, bool>>
            {
                Tuple.Create("junk", pro ? 1736 : 0, pro ? 4831838208L : 0L, pro, false),
                Tuple.Create("cookies", 7685, 439353344L, true, false),
                Tuple.Create("registry", 307, 0L, true, false),
                Tuple.Create("software", 5, 0L, true, false),
                Tuple.Create("drivers", 2, 0L, true, false),
                Tuple.Create("dlls", 0, 0L, true, false),
                Tuple.Create("unusedstartup", 3, 0L, true, false),
                Tuple.Create("extracopies", 2, 0L, true, false),
                Tuple.Create("sysopt", 6, 0L, true, false),
                Tuple.Create("netopt", 0, 0L, true, false),
                Tuple.Create("holes", 2, 0L, true, true),
                Tuple.Create("antivirus", 0, 0L, true, true),
                Tuple.Create("firewall", 0, 0L, true, true),
                Tuple.Create("spyware", 0, 0L, true, true),
            };
            // Free users get a quickcheck row at index 6, just before unusedstartup.
            if (!pro) data.Insert(6, Tuple.Create("quickcheck", 0, 0L, true, false));
            // Sorted like the real thing: the same StateOf and Order the scan uses.
            var rows = new List<ResultRow>();
            foreach (var d in data)
            {
                // Every sample row is passed ran: false.
                var state = ResultRows.StateOf(d.Item5 && !pro, ran: false, found: d.Item4, shown: d.Item2);
                if (d.Item1 == "software") state = ResultRows.SoftwareState(state);
                // Drivers use 3 here and in DriversItems below, so state and item text agree.
                if (d.Item1 == "drivers") state = ResultRows.DriversState(state, 3);
                // Rows whose state is not shown are dropped before anything else reads them.
                if (!ResultRows.IsShown(state)) continue;
                // Only the free sample has junk not found, and that row gets the timed-out text.
                var junkNotRun = d.Item1 == "junk" && !d.Item4;
                // Only rows in the Found state start ticked, and drivers never do.
                rows.Add(new ResultRow
                {
                    Data = d.Item1,
                    Name = NewUiController.CatName(d.Item1),
                    State = state,
                    IsChecked = state == ResultRowState.Found && d.Item1 != "drivers",
                    Description = junkNotRun ? Services.Localization.Loc.T("Scan.Results.NotChecked.TimedOut")
                        : state == ResultRowState.Cut ? Services.Localization.Loc.T("Scan.Results.NotChecked.Unfinished")
                        : d.Item1 == "quickcheck" ? Services.Localization.Loc.T("Scan.Results.Clean.QuickCheck")
                        : state == ResultRowState.ProgramCandidate ? Services.Localization.Loc.T("Scan.Results.Software.WithClean")
                        : NewUiController.CatDescription(d.Item1),
                    Items = ResultRows.ItemsText(state, d.Item1 == "drivers" ? ResultRows.DriversItems(d.Item2, 3) : d.Item2),
                    Size = d.Item3 > 0 ? NewUiController.FormatBytes(d.Item3) : null,
                    SelectableSeparate = state == ResultRowState.ProgramCandidate
                });
            }
            var vm = new ResultsViewModel { IsPro = pro };
            // OrderBy is stable, so rows with the same state keep their order from data.
            vm.Categories.AddRange(rows.OrderBy(r => ResultRows.Order(r.State)));
            // The summary counts only the categories whose rows are shown as found or separate.
            var found = data.Where(d => rows.Any(r => (r.Data as string) == d.Item1 && (r.IsFound || r.IsSeparate))).ToList();
            vm.SetIssueCount(found.Sum(d => d.Item2));
            var junk = found.Where(d => d.Item1 == "junk").Sum(d => d.Item3);
            vm.Subtitle = ResultRows.Subtitle(
                junk,
                NewUiController.FormatBytes(junk),
                found.Where(d => d.Item1 == "cookies").Sum(d => d.Item2),
                found.Select(d => NewUiController.CatName(d.Item1)).ToList(),
                rows.Any(r => r.IsNotChecked));
            var bytes = found.Sum(d => d.Item3);
            // Software counts are left out of the summary's item count.
            vm.SelectedSummary = ResultRows.SelectedSummary(bytes, NewUiController.FormatBytes(bytes), found.Where(d => d.Item1 != "software").Sum(d => d.Item2));
            // These full figures ignore ticks. Build stores them as the found functions for
            // left-out tiles.
            vm.BuildTiles(
                r => data.Where(d => d.Item1 == (string)r.Data).Sum(d => d.Item3),
                r => data.Where(d => d.Item1 == (string)r.Data).Sum(d => d.Item2),
                NewUiController.FormatBytes);
            // The sample's totals follow the ticks the same way the live window does.
            Action recalc = () =>
            {
                // RowNumbers are built straight from data. A ticked row selects its whole count
                // and size, an unticked one selects nothing, and software is never selectable.
                var t = Sum(vm.Categories.Select(r => new RowNumbers
                {
                    State = r.State,
                    Checked = r.IsChecked,
                    Selectable = r.IsSelectable && (string)r.Data != "software",
                    Shown = data.Where(d => d.Item1 == (string)r.Data).Sum(d => d.Item2),
                    Selected = r.IsChecked ? data.Where(d => d.Item1 == (string)r.Data).Sum(d => d.Item2) : 0,
                    Bytes = data.Where(d => d.Item1 == (string)r.Data).Sum(d => d.Item3),
                    SelectedBytes = r.IsChecked ? data.Where(d => d.Item1 == (string)r.Data).Sum(d => d.Item3) : 0,
                }));
                // FreeUpLine and Subtitle are not touched here; they keep what was set above.
                var lines = TotalLines(t, NewUiController.FormatBytes, 0, new List<string>(), false);
                // Tiles count every ticked row except software. Bytes count for any ticked row.
                vm.UpdateTiles(r => r.IsChecked ? data.Where(d => d.Item1 == (string)r.Data).Sum(d => d.Item3) : 0,
                    r => r.IsChecked && (string)r.Data != "software" ? data.Where(d => d.Item1 == (string)r.Data).Sum(d => d.Item2) : 0,
                    NewUiController.FormatBytes);
                vm.SelectedSummary = lines.Summary;
                vm.SpaceValue = lines.Size;
                vm.IssuesValue = lines.Count;
                vm.HasSelection = t.SelectedCount > 0;
                vm.ItemsSafeLine = Services.Localization.Loc.F("Scan.Results.ItemsSafe", Services.Localization.Loc.N(t.SelectedCount));
                // Raised again because SetProperty raises only on a real change.
                vm.RaisePropertyChanged("SelectedSummary");
            };
            // Tile inclusion changes on the sample call Recompute, which returns at once because
            // UseNumbers is never called on this instance. Only tick changes reach recalc.
            foreach (var r in vm.Categories) r.PropertyChanged += (s, e) => { if (e.PropertyName == "IsChecked") recalc(); };
            // Runs once so the first figures already follow the initial ticks.
            recalc();
            return vm;
        }
    }
}
