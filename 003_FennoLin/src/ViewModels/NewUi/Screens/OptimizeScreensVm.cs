/*
 * Drives the startup-programs page. Each tab holds its own full row list, and the view model
 * copies the active tab's rows into _all. Apply then filters them by the search text and orders
 * them by the tab's sort index into _shown, which Rows exposes to the list. Select switches tabs
 * and resets search and sort. SetRows is how scan results arrive, and it re-runs Apply only when
 * they belong to the active tab. The tab factories set each tab's headers, sort choices and texts;
 * the classes below are row models plus helpers that split localized phrases and format dates in
 * the app's language.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using Services.Browsers;
using Services.Localization;

namespace FennoLin.ViewModels.NewUi.Screens
{
    /// <summary>The Optimize ▸ Startup programs page's VM. One flat list per tab (Windows first), one
    /// active at a time; search, sort, Remove, and the tab-change note the shell shows above the list.
    /// Built over Home's <see cref="StartupRow"/>.</summary>
    public class OptimizeViewModel : BindableBase
    {
        /// <summary>
        /// Holds every tab in display order; lookups and Select only consider the OptimizeTab
        /// entries among them, and the first of those is the fallback tab.
        /// </summary>
        public List<TabInfo> Tabs { get; set; } = new List<TabInfo>();

        /// <summary>
        /// The active tab's rows before search and sort; Select and SetRows point it at the tab's
        /// own list, while setting Rows replaces it without touching the tab.
        /// </summary>
        List<StartupRow> _all = new List<StartupRow>();
        /// <summary>What the list shows — the active tab's rows, through the search and the sort.
        /// Setting it replaces the unfiltered rows and re-applies search and sort.</summary>
        public List<StartupRow> Rows
        {
            // _shown stays null until the first Apply, so before that the list binds the
            // unfiltered rows.
            get => _shown ?? _all;
            set
            {
                // A null assignment becomes an empty list, so Apply and the empty-state checks
                // never see null.
                _all = value ?? new List<StartupRow>();
                Apply();
            }
        }
        /// <summary>
        /// The filtered and sorted result of the last Apply, rebuilt as a new list each time rather
        /// than edited in place.
        /// </summary>
        List<StartupRow> _shown;
        /// <summary>The unfiltered rows — Remove reads the real path off these, search or not.</summary>
        public List<StartupRow> AllRows => _all;

        /// <summary>
        /// Not checked against the tab's option count; an index with no branch in Apply falls
        /// through to that branch's default order.
        /// </summary>
        int _sort;
        /// <summary>The index into the active tab's <see cref="SortOptions"/>.</summary>
        public int SortIndex
        {
            get => _sort;
            set
            {
                if (value < 0)
                {
                    // The ComboBox's SelectedIndex reads -1 for a moment while its items are replaced.
                    // Put it back once the combo has settled.
                    var dispatcher = System.Windows.Application.Current?.Dispatcher;
                    // Posting at DataBind priority raises the change after the combo finishes
                    // swapping its items, so it reads back the stored index; with no application
                    // dispatcher nothing is posted and the -1 is simply dropped.
                    dispatcher?.BeginInvoke(new Action(() =>
                    {
                        RaisePropertyChanged(nameof(SortIndex));
                    }), System.Windows.Threading.DispatcherPriority.DataBind);
                    return;
                }
                // There is no equality check, so choosing the same index again still re-sorts; the
                // list is re-sorted before the combo is told of the change.
                _sort = value;
                Apply();
                RaisePropertyChanged(nameof(SortIndex));
            }
        }

        string _search;
        public string Search
        {
            get => _search;
            set
            {
                // Equal text returns early, so setting the same value neither re-filters nor
                // notifies; null and empty are different values here, though Apply treats both as
                // no filter.
                if (_search == value) return;
                _search = value;
                Apply();
                RaisePropertyChanged(nameof(Search));
            }
        }

        /// <summary>Removes a row through the active tab's handler; settable so the shell can replace it.</summary>
        public ICommand RemoveCommand { get; set; }
        /// <summary>
        /// Takes the clicked tab as its parameter; a null tab still selects the first tab and
        /// reports a null key to TabChanged.
        /// </summary>
        public ICommand SelectTabCommand { get; }

        OptimizeTab _active;
        public OptimizeTab Active
        {
            get => _active;
            // SetProperty raises Active's change only when a different tab is set; the list and
            // empty-state properties are raised by Apply.
            private set => SetProperty(ref _active, value);
        }

        /// <summary>Raised with the tab's key when a tab is clicked, so the note above the list switches
        /// to the new tab's the moment the click lands.</summary>
        public Action<string> TabChanged { get; set; }

        /// <summary>A tab the scan hasn't returned for yet — the list shows its loading face then,
        /// never an empty list with no note to explain it.</summary>
        public bool IsLoading => Active != null && Active.AllRows == null;
        /// <summary>A tab that's loaded and has nothing to show after the search.</summary>
        public bool IsEmpty => Active != null && Active.AllRows != null && Rows.Count == 0;
        /// <summary>The list's own empty-state text: the stock per-tab message, or — when the search is
        /// filtering — the no-match line, filled in with what was typed.</summary>
        public string EmptyText
        {
            get
            {
                // Whitespace-only search counts as no search, just as in Apply, so typing spaces
                // keeps the tab's own empty text.
                if (string.IsNullOrWhiteSpace(_search))
                    return Active?.EmptyText;
                // The trimmed search fills the placeholder, so typing '  zoom ' shows 'zoom' in
                // the no-match line.
                return Services.Localization.Loc.F("Optimize.Startup.NoMatch", _search.Trim());
            }
        }

        /// <summary>The active tab's sort options, or the Windows tab's when no tab is active.</summary>
        public string[] SortOptions => Active?.SortOptions ?? OptimizeTab.WindowsSort();

        /// <summary>
        /// Both commands are built once; RemoveCommand looks up the active tab's Remove handler at
        /// click time, so switching tabs changes the handler without rebuilding the command.
        /// </summary>
        public OptimizeViewModel()
        {
            SelectTabCommand = new DelegateCommand<OptimizeTab>(t =>
            {
                // Select runs first, so the list and active tab have already switched when
                // TabChanged tells the shell to switch its note.
                Select(t?.Key);
                TabChanged?.Invoke(t?.Key);
            });
            // With no active tab or no Remove handler on it, the click does nothing.
            RemoveCommand = new DelegateCommand<StartupRow>(r => Active?.Remove?.Invoke(r));
        }

        /// <summary>
        /// Case-insensitive key match, so 'Windows' finds the tab keyed 'windows'; returns null
        /// when nothing matches or no OptimizeTab is present.
        /// </summary>
        public OptimizeTab Tab(string key) => Tabs.OfType<OptimizeTab>()
            .FirstOrDefault(t => string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase));

        /// <summary>Activate a tab — the first one when the key doesn't match any. Resets search and
        /// sort, like the page does; the list and the note switch together.</summary>
        public void Select(string key)
        {
            // An unknown or null key falls back to the first tab; with no tabs at all Select does
            // nothing.
            var tab = Tab(key) ?? Tabs.OfType<OptimizeTab>().FirstOrDefault();
            if (tab == null) return;
            // Exactly one tab is flagged active, compared by reference, so two tabs with equal
            // keys can't both be marked.
            foreach (var t in Tabs) t.IsActive = ReferenceEquals(t, tab);
            Active = tab;
            // Sort and search are reset through their fields rather than their setters, so Apply
            // runs once below instead of once per reset; the notices at the end then update the
            // combo and the search box.
            _sort = 0;
            _search = null;
            // The rows the tab has, or an empty list while its scan is still running — never the tab
            // before's rows.
            _all = tab.AllRows ?? new List<StartupRow>();
            Apply();
            // SortOptions is raised before SortIndex, so the combo has the new tab's items before
            // it reads the index back.
            RaisePropertyChanged(nameof(SortOptions));
            RaisePropertyChanged(nameof(SortIndex));
            RaisePropertyChanged(nameof(Search));
        }

        public void SetRows(OptimizeTab t, List<StartupRow> rows)
        {
            // A null result is stored as an empty list, which marks the tab as loaded (IsLoading
            // reads AllRows == null) rather than still scanning.
            t.AllRows = rows ?? new List<StartupRow>();
            // The badge counts real entries only: a list of two section headers, five add-ins and
            // one empty-section row shows '5'.
            t.Count = t.AllRows.Count(r => !r.IsGroup && !r.IsGroupEmpty).ToString();
            // Results for a tab that isn't showing are stored on it but leave the visible list
            // alone until that tab is selected.
            if (ReferenceEquals(t, Active))
            {
                _all = t.AllRows;
                Apply();
            }
        }

        // The shared "by trust" order: Suspicious first, then Unknown, then everything else.
        internal static int TrustOrder(string trust)
        {
            // Example: trusts 'Trusted', 'Unknown', 'Suspicious' come out as Suspicious, Unknown,
            // Trusted; any other or null trust shares the last rank, so the name decides among
            // those rows.
            switch (trust)
            {
                case "Suspicious": return 0;
                case "Unknown": return 1;
                default: return 2;
            }
        }

        /// <summary>
        /// Every change to rows, search, sort or tab ends here; it rebuilds _shown from _all and
        /// raises Rows and the three empty-state properties. Sort indexes follow the order of the
        /// active tab's SortOptions, which differs by tab kind.
        /// </summary>
        public void Apply()
        {
            IEnumerable<StartupRow> q = _all;
            // A trimmed, case-insensitive substring test on Name or Detail, with null treated as
            // empty, so 'help' matches a row named 'Updater Helper' or one whose path contains it.
            if (!string.IsNullOrWhiteSpace(_search))
            {
                var s = _search.Trim();
                q = q.Where(r => (r.Name ?? "").IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0
                    || (r.Detail ?? "").IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            // With no active tab, the Windows ordering is used.
            var key = Active?.Key ?? "windows";
            var cmp = StringComparer.OrdinalIgnoreCase;

            if (Active?.Grouped == true)
            {
                // Grouped tabs keep each section together under its header, sorted within it.
                var keyed = q.Where(r => !r.IsGroup).ToList();
                var grouped = new List<StartupRow>();
                // Sections come out in GroupOrder, and items join a header by sharing its
                // GroupOrder; an item whose GroupOrder has no listed header is not shown.
                foreach (var header in _all.Where(r => r.IsGroup && !r.IsGroupEmpty).OrderBy(r => r.GroupOrder))
                {
                    var items = keyed.Where(r => r.GroupOrder == header.GroupOrder);
                    // Index 1 sorts by name, 2 enabled-first then by name, any other by the AddonTrust
                    // rank then name, matching a grouped tab's Trust, Name, Status options.
                    items = _sort == 1
                        ? items.OrderBy(r => r.Name, cmp)
                        : _sort == 2
                            ? items.OrderByDescending(r => r.Enabled).ThenBy(r => r.Name, cmp)
                            : items.OrderBy(r => TrustOrder(r.AddonTrust)).ThenBy(r => r.Name, cmp);
                    var block = items.ToList();
                    // Without a search, a section with no rows still shows its header and its empty row.
                    if (block.Count > 0 || string.IsNullOrWhiteSpace(_search))
                    {
                        grouped.Add(header);
                        if (block.Count == 0)
                            grouped.AddRange(_all.Where(r => r.IsGroupEmpty && r.GroupOrder == header.GroupOrder));
                        grouped.AddRange(block);
                    }
                }
                // The grouped result goes straight to _shown and returns, skipping the flat
                // per-key sorts below.
                _shown = grouped;
                RaisePropertyChanged(nameof(Rows));
                RaisePropertyChanged(nameof(IsLoading));
                RaisePropertyChanged(nameof(IsEmpty));
                RaisePropertyChanged(nameof(EmptyText));
                return;
            }

            // Index 1 sorts by name and 2 enabled-first; the default puts dated rows first, oldest
            // first, so rows last used a year ago, last week and never come out in that order.
            if (key == "windows")
            {
                // By last use: dated rows first, oldest first, the never-used ones after.
                q = _sort == 1 ? q.OrderBy(r => r.Name, cmp)
                    : _sort == 2 ? q.OrderByDescending(r => r.Enabled).ThenBy(r => r.Name, cmp)
                    : q.OrderBy(r => r.LastUsedAt.HasValue ? 0 : 1).ThenBy(r => r.LastUsedAt);
            }
            else if (key == "services" || key == "tasks")
            {
                // Services and scheduled tasks have no trust — by name, or enabled-first.
                q = _sort == 1 ? q.OrderByDescending(r => r.Enabled).ThenBy(r => r.Name, cmp)
                    : q.OrderBy(r => r.Name, cmp);
            }
            else if (key == "shell")
            {
                // Shell extensions: missing entries lead, then trust, then name.
                q = _sort == 1 ? q.OrderBy(r => r.Name, cmp)
                    : _sort == 2 ? q.OrderByDescending(r => r.Enabled).ThenBy(r => r.Name, cmp)
                    : q.OrderByDescending(r => r.IsMissing).ThenBy(r => TrustOrder(r.Trust)).ThenBy(r => r.Name, cmp);
            }
            else
            {
                // Browser extensions and the rest: by trust, by name, or enabled-first.
                q = _sort == 1 ? q.OrderBy(r => r.Name, cmp)
                    : _sort == 2 ? q.OrderByDescending(r => r.Enabled).ThenBy(r => r.Name, cmp)
                    : q.OrderBy(r => TrustOrder(r.Trust)).ThenBy(r => r.Name, cmp);
            }
            // ToList runs the deferred filter and sort once, so the binding doesn't re-run them
            // each time it enumerates Rows.
            _shown = q.ToList();
            RaisePropertyChanged(nameof(Rows));
            RaisePropertyChanged(nameof(IsLoading));
            RaisePropertyChanged(nameof(IsEmpty));
            RaisePropertyChanged(nameof(EmptyText));
        }

        /// <summary>A tab over a startup-surface kind; counts and rows come in later, from the scan.</summary>
        public static OptimizeTab WindowsTab() => new OptimizeTab
        {
            Key = "windows", Name = "Windows", Count = "…",
            EmptyText = Services.Localization.Loc.T("Optimize.Startup.Windows.Empty"),
        };

        /// <summary>
        /// Only two sort options here, which is why index 1 means Status in Apply's services
        /// branch.
        /// </summary>
        public static OptimizeTab ServicesTab() => new OptimizeTab
        {
            Key = "services", Name = Services.Localization.Loc.T("Optimize.Startup.Services.Tab"), Count = "…",
            NameHeader = Services.Localization.Loc.T("Optimize.Startup.Col.Service"),
            InfoHeader = Services.Localization.Loc.T("Optimize.Startup.Col.Starts"),
            SortOptions = new[] { Services.Localization.Loc.T("Optimize.Startup.Sort.Name"), Services.Localization.Loc.T("Optimize.Startup.Sort.Status") },
            Note = Services.Localization.Loc.T("Optimize.Startup.Services.Note"),
            EmptyText = Services.Localization.Loc.T("Optimize.Startup.Services.Empty"),
        };

        /// <summary>A browser tab by browser name; Gecko browsers get add-on wording.</summary>
        public static OptimizeTab BrowserTab(string browser)
        {
            // The catalog lookup decides both the key and the wording; a browser the catalog
            // doesn't know gets extension wording.
            var def = BrowserCatalog.ByName(browser);
            bool gecko = def?.Engine == BrowserEngine.Gecko;
            return new OptimizeTab
            {
                // The catalog's ID, or the lower-cased name when the browser isn't in the catalog.
                Key = def?.Id ?? browser.ToLowerInvariant(), Name = browser, Count = "…",
                // Gecko browsers say add-ons rather than extensions.
                NameHeader = Services.Localization.Loc.T(gecko ? "Optimize.Startup.Col.Addon" : "Optimize.Startup.Col.Extension"),
                InfoHeader = Services.Localization.Loc.T("Optimize.Startup.Col.Trust"),
                SortOptions = new[] { Services.Localization.Loc.T("Optimize.Startup.Sort.Trust"), Services.Localization.Loc.T("Optimize.Startup.Sort.Name"), Services.Localization.Loc.T("Optimize.Startup.Sort.Status") },
                EmptyText = Services.Localization.Loc.F(gecko ? "Optimize.Startup.Browser.EmptyAddons" : "Optimize.Startup.Browser.Empty", browser),
            };
        }

        /// <summary>
        /// Tasks share the services tab's two-option sort and show the last run in the info column.
        /// </summary>
        public static OptimizeTab TasksTab() => new OptimizeTab
        {
            Key = "tasks", Name = Services.Localization.Loc.T("Optimize.Startup.Tasks.Tab"), Count = "…",
            NameHeader = Services.Localization.Loc.T("Optimize.Startup.Col.Task"),
            InfoHeader = Services.Localization.Loc.T("Optimize.Startup.Col.LastRun"),
            SortOptions = new[] { Services.Localization.Loc.T("Optimize.Startup.Sort.Name"), Services.Localization.Loc.T("Optimize.Startup.Sort.Status") },
            Note = Services.Localization.Loc.T("Optimize.Startup.Tasks.Note"),
            EmptyText = Services.Localization.Loc.T("Optimize.Startup.Tasks.Empty"),
        };

        /// <summary>
        /// The Trust, Name, Status options line up with the missing-first, name and enabled-first
        /// orders in Apply's shell branch.
        /// </summary>
        public static OptimizeTab ShellTab() => new OptimizeTab
        {
            Key = "shell", Name = Services.Localization.Loc.T("Optimize.Startup.Shell.Tab"), Count = "…",
            NameHeader = Services.Localization.Loc.T("Optimize.Startup.Col.MenuEntry"),
            InfoHeader = Services.Localization.Loc.T("Optimize.Startup.Col.Trust"),
            SortOptions = new[] { Services.Localization.Loc.T("Optimize.Startup.Sort.Trust"), Services.Localization.Loc.T("Optimize.Startup.Sort.Name"), Services.Localization.Loc.T("Optimize.Startup.Sort.Status") },
            Note = Services.Localization.Loc.T("Optimize.Startup.Shell.Note"),
            EmptyText = Services.Localization.Loc.T("Optimize.Startup.Shell.Empty"),
        };

        /// <summary>
        /// Grouped = true sends this tab down Apply's sectioned path, where the default sort ranks
        /// rows by AddonTrust rather than Trust.
        /// </summary>
        public static OptimizeTab OfficeTab() => new OptimizeTab
        {
            // Office add-ins show load time and trust, grouped in sections; each empty section is
            // still named, so the page always shows what it looked at.
            Key = "office", Name = Services.Localization.Loc.T("Optimize.Startup.Office.Tab"), Count = "…",
            NameHeader = Services.Localization.Loc.T("Optimize.Startup.Col.Addin"),
            InfoHeader = Services.Localization.Loc.T("Optimize.Startup.Col.LoadTime"),
            Info2Header = Services.Localization.Loc.T("Optimize.Startup.Col.Trust"),
            Grouped = true,
            SortOptions = new[] { Services.Localization.Loc.T("Optimize.Startup.Sort.Trust"), Services.Localization.Loc.T("Optimize.Startup.Sort.Name"), Services.Localization.Loc.T("Optimize.Startup.Sort.Status") },
            Note = Services.Localization.Loc.T("Optimize.Startup.Office.Note"),
            EmptyText = Services.Localization.Loc.T("Optimize.Startup.Office.Empty"),
        };

        /// <summary>The page over fixed demo rows, for previews with nothing real to show.</summary>
        public static OptimizeViewModel CreateSample(bool pro)
        {
            // Each entry is 'Name|count'; the name picks the factory, and the count replaces the
            // '…' placeholder so the badges show numbers without a scan.
            var vm = new OptimizeViewModel();
            foreach (var n in new[] { "Windows|24", "Services|18", "Chrome|12", "Edge|5", "Firefox|3", "Opera|2", "Brave|4" })
            {
                var k = n.Split('|')[0];
                // Any name other than Windows or Services becomes a browser tab.
                var t = k == "Windows" ? WindowsTab() : k == "Services" ? ServicesTab() : BrowserTab(k);
                t.Count = n.Split('|')[1];
                vm.Tabs.Add(t);
            }
            // Only the Windows tab gets rows; the other tabs keep null AllRows, so selecting one
            // shows the loading state.
            var wins = new List<StartupRow>
            {
                new StartupRow { Name = "iTunes Helper", Detail = "Apple Inc. — C:\\Program Files\\iTunes\\iTunesHelper.exe", LastUsed = "14 months ago", IsStale = true },
                new StartupRow { Name = "Adobe Creative Cloud", Detail = "Adobe Inc. — C:\\Program Files\\Adobe\\Adobe Creative Cloud\\ACC\\Creative Cloud.exe", LastUsed = "8 months ago", IsStale = true },
                new StartupRow { Name = "Cortana", Detail = "Microsoft Corporation — C:\\Program Files\\WindowsApps\\Microsoft.549981C3F5F10", LastUsed = "6 months ago", IsStale = true },
                new StartupRow { Name = "Microsoft Teams", Detail = "Microsoft Corporation — C:\\Users\\User\\AppData\\Local\\Microsoft\\Teams\\Update.exe", LastUsed = "3 months ago", IsStale = true, Enabled = false },
                new StartupRow { Name = "Steam Client Bootstrapper", Detail = "Valve Corporation — C:\\Program Files (x86)\\Steam\\steam.exe /silent", LastUsed = "12 days ago", Enabled = false },
                new StartupRow { Name = "Zoom Workplace", Detail = "Zoom Video Communications — C:\\Users\\User\\AppData\\Roaming\\Zoom\\bin\\Zoom.exe", LastUsed = "5 days ago", Enabled = false },
                new StartupRow { Name = "Microsoft OneDrive", Detail = "Microsoft Corporation — C:\\Users\\User\\AppData\\Local\\Microsoft\\OneDrive\\OneDrive.exe", LastUsed = "Today" },
                new StartupRow { Name = "Spotify", Detail = "Spotify AB — C:\\Users\\User\\AppData\\Roaming\\Spotify\\Spotify.exe", LastUsed = "Today" },
                new StartupRow { Name = "Discord", Detail = "Discord Inc. — C:\\Users\\User\\AppData\\Local\\Discord\\Update.exe", LastUsed = "Today" },
            };
            ((OptimizeTab)vm.Tabs[0]).AllRows = wins;
            // The rows were set on the tab directly, so Select is what copies them into the view
            // model and runs the first Apply.
            vm.Select("windows");
            return vm;
        }
    }

    /// <summary>A localized phrase split around its one placeholder, so the page can place a value
    /// wherever the language puts it rather than assuming position.</summary>
    internal static class LocParts
    {
        /// <summary>The text before the placeholder (all of it when there is none).</summary>
        public static string Before(string key)
        {
            var text = Services.Localization.Loc.T(key);
            // An ordinal search for the literal '{0}' token; a phrase with several placeholders is
            // split at the first.
            int i = text.IndexOf("{0}", StringComparison.Ordinal);
            return i < 0 ? text : text.Substring(0, i);
        }

        public static string After(string key)
        {
            var text = Services.Localization.Loc.T(key);
            int i = text.IndexOf("{0}", StringComparison.Ordinal);
            // Skips the three characters of '{0}': for 'Found {0} items', Before gives 'Found '
            // and After ' items'; with no placeholder After is empty, so Before plus After is the
            // whole text exactly once.
            return i < 0 ? "" : text.Substring(i + 3);
        }
    }

    /// <summary>Whole dates in the app's chosen language rather than the Windows culture, so every page
    /// that shows a date formats it the same way.</summary>
    internal static class LocDates
    {
        /// <summary>The culture's long date pattern without its weekday.</summary>
        public static string Long(DateTime d)
        {
            // Loc.Culture supplies both the pattern and the formatting, so month names and field
            // order follow the app's language even when Windows uses another.
            var pattern = Services.Localization.Loc.Culture.DateTimeFormat.LongDatePattern;
            // NoWeekday replaces the weekday and its neighbouring commas and spaces with one
            // space, then trims, so 'dddd, MMMM d, yyyy' becomes 'MMMM d, yyyy'.
            return d.ToString(NoWeekday(pattern), Services.Localization.Loc.Culture);
        }

        /// <summary>The long pattern with the month abbreviated ("June" -> "Jun").</summary>
        public static string Medium(DateTime d) =>
            d.ToString(NoWeekday(Services.Localization.Loc.Culture.DateTimeFormat.LongDatePattern)
                .Replace("MMMM", "MMM"), Services.Localization.Loc.Culture);

        /// <summary>A whole date with its time, weekday included.</summary>
        public static string Full(DateTime d) => d.ToString("f", Services.Localization.Loc.Culture);

        /// <summary>A month and day with a time.</summary>
        public static string MonthDayTime(DateTime d) => Services.Localization.Loc.F("Options.Format.MonthDayTime",
            Services.Localization.Loc.MonthDay(d), Services.Localization.Loc.Time(d));

        /// <summary>The pattern with its weekday removed.</summary>
        static string NoWeekday(string pattern) =>
            System.Text.RegularExpressions.Regex.Replace(pattern, @"\s*,?\s*dddd\s*,?\s*", " ").Trim();
    }

    /// <summary>One entry in the Rescue History list — something the scanner found and set to
    /// quarantine.</summary>
    public class RescueEntry
    {
        /// <summary>
        /// An opaque payload the page keeps with the row; nothing in this class reads it.
        /// </summary>
        public object Data { get; set; }
        public string When { get; set; }
        public string What { get; set; }      // the finding's name and its category
        public string How { get; set; }
        /// <summary>The detection behind the row — null on rows that carry none.</summary>
        public Services.Reputation.DetectionRef Detection { get; set; }
        /// <summary>Whether the page offers "mark as not spyware" for this row.</summary>
        public bool ShowNotSpyware => Detection != null;
    }

    /// <summary>One entry in the Ignored Items list — something the scan is told to skip. Removing it puts
    /// it back in play (the next scan finds it again). <see cref="IgnoreEntry.TypeLabel"/> gives the column
    /// label (program / file / folder / registry key / cookie).</summary>
    public class IgnoreEntry
    {
        /// <summary>
        /// Carried along for the page's actions; this class never reads it.
        /// </summary>
        public object Data { get; set; }
        public string Type { get; set; }
        public string Item { get; set; }
        public string Rule { get; set; }   // what the ignore names

        /// <summary>
        /// The match is exact and case-sensitive, so 'file' or any unlisted value is shown as
        /// given, and a null type comes back as null.
        /// </summary>
        public static string TypeLabel(string type)
        {
            switch (type)
            {
                case "Program": return Services.Localization.Loc.T("Options.Ignore.Type.Program");
                case "File": return Services.Localization.Loc.T("Options.Ignore.Type.File");
                case "Folder": return Services.Localization.Loc.T("Options.Ignore.Type.Folder");
                case "Registry Key": return Services.Localization.Loc.T("Options.Ignore.Type.RegistryKey");
                case "Cookie": return Services.Localization.Loc.T("Options.Ignore.Type.Cookie");
                default: return type;
            }
        }
    }

    /// <summary>One row of the Cleaning History list — a category the cleaners removed, with how many
    /// entries were removed.</summary>
    public class HistoryEntry
    {
        /// <summary>
        /// Both are display strings, so Cleaned holds the count already formatted.
        /// </summary>
        public string Category { get; set; }
        public string Cleaned { get; set; }
    }

    /// <summary>One checked/editable value on a settings card — a plain checkbox when <see cref="Choices"/> is
    /// null, or a choice ComboBox when the choices are set. <see cref="Changed"/> is called whenever
    /// <see cref="IsChecked"/> changes, for the rows that persist their value.</summary>
    public class SettingCheck : BindableBase
    {
        /// <summary>
        /// Rows start checked unless told otherwise.
        /// </summary>
        bool _isChecked = true;
        int _choiceIndex;
        Func<bool> _get;

        public SettingCheck() { }

        public SettingCheck(string card, string text, string note)
        {
            Card = card;
            Text = text;
            Note = note;
        }

        /// <summary>
        /// Reads the setting the row shows; assigning it sets the tick from the stored value
        /// without calling Changed.
        /// </summary>
        public Func<bool> Get
        {
            get => _get;
            set { _get = value; if (value != null) { _isChecked = value(); RaisePropertyChanged(nameof(IsChecked)); } }
        }
        public string Text { get; set; }
        public string Note { get; set; }
        public string Header { get; set; }   // group heading for a card's band rows
        /// <summary>
        /// Changed fires only when the value actually flips, since SetProperty returns false for an
        /// equal value; a change made before Changed is assigned reports nothing.
        /// </summary>
        public bool IsChecked { get => _isChecked; set { if (SetProperty(ref _isChecked, value)) Changed?.Invoke(this); } }
        /// <summary>The settings card this row belongs to.</summary>
        public string Card { get; set; }
        /// <summary>
        /// Receives the row itself, so one handler can serve every row on a card and tell them
        /// apart by Card, Text or AutomationId.
        /// </summary>
        public Action<SettingCheck> Changed { get; set; }
        public string AutomationId { get; set; }
        public List<string> Choices { get; set; }          // null unless this control has a choice ComboBox
        /// <summary>
        /// A row is a checkbox exactly when Choices is null; an empty list still counts as a
        /// ComboBox.
        /// </summary>
        public bool IsCheckBox => Choices == null;
        /// <summary>
        /// Choice changes only raise PropertyChanged and never call Changed, so code that saves a
        /// choice must watch this property.
        /// </summary>
        public int ChoiceIndex { get => _choiceIndex; set => SetProperty(ref _choiceIndex, value); }
    }

    /// <summary>The language picker's entries. Code null is "use the Windows language"; the rest are
    /// the languages by their native names.</summary>
    public class LanguageChoice
    {
        public string Code { get; set; }
        public string Display { get; set; }
        /// <summary>
        /// The font string the entry is shown with; Segoe UI unless the entry sets another.
        /// </summary>
        public string Fonts { get; set; } = "Segoe UI";

        public static List<LanguageChoice> All()
        {
            // The first entry always has a null Code; its font follows the current app language's
            // fonts, or Segoe UI when no language is set.
            var list = new List<LanguageChoice> { new LanguageChoice { Code = null, Display = Services.Localization.Loc.T("Common.Language.UseWindows"), Fonts = Services.Localization.Loc.Language?.Fonts ?? "Segoe UI" } };
            // The remaining entries keep the picker list's order.
            list.AddRange(Languages.PickerList.Select(l => new LanguageChoice { Code = l.Code, Display = l.Endonym, Fonts = l.Fonts }));
            return list;
        }
    }

    /// <summary>One strip tile: the weekday and date, the events that land on it, and the TODAY/NEXT
    /// marks.</summary>
    public class WeekTile
    {
        public string Day { get; set; }        // "Fri"
        public string Date { get; set; }       // "Jan 9"
        public bool IsToday { get; set; }
        public bool IsNext { get; set; }
        /// <summary>
        /// Starts empty, so a tile with nothing on it binds an empty list rather than null.
        /// </summary>
        public List<WeekEvent> Events { get; set; } = new List<WeekEvent>();
    }
    /// <summary>One thing that happened or will happen on a tile.</summary>
    public class WeekEvent
    {
        public string Kind { get; set; }       // updated, scanned, skipped, paused, startup
        /// <summary>
        /// Each known kind maps to its own icon; 'startup' and any other or null kind all get the
        /// final icon in the chain.
        /// </summary>
        public string Icon => Kind == "updated" ? "🛡" : Kind == "scanned" ? "🌙" : Kind == "paused" ? "⏸" : Kind == "skipped" ? "🎮" : "🔍";
        public string Text { get; set; }
        public string Time { get; set; }       // empty when there's no clock time
        /// <summary>
        /// Null and empty both mean no clock time.
        /// </summary>
        public bool HasTime => !string.IsNullOrEmpty(Time);
    }

    /// <summary>One computer on the subscription's list: this PC, or another device on the same
    /// subscription, with a detail line built from when it was activated and last seen.</summary>
    public class ComputerRow
    {
        public object Data { get; set; }
        public string Name { get; set; }
        public string Detail { get; set; }
        public bool IsThisPc { get; set; }
        /// <summary>Whether this PC's remove control shows.</summary>
        public bool ShowRemoveThis { get; set; }
        /// <summary>
        /// Every other device can be removed from here; whether this PC's own control shows is set
        /// separately through ShowRemoveThis.
        /// </summary>
        public bool ShowRemoveOther => !IsThisPc;
        /// <summary>
        /// Picks the line by what is known: this PC shows only its activation and ignores lastSeen;
        /// other devices show both dates, either one alone, or an empty string when neither is set.
        /// Activation uses the medium date, last seen only month and day.
        /// </summary>
        public static string DetailFor(bool thisPc, DateTime? activated, DateTime? lastSeen)
        {
            if (thisPc)
                return activated == null ? Services.Localization.Loc.T("Options.Subscription.Computer.This")
                    : Services.Localization.Loc.F("Options.Subscription.Computer.ThisActivated", LocDates.Medium(activated.Value));
            // Example: another device with both dates gets the combined line; one with only a
            // last-seen date falls through to the seen line at the end.
            if (activated != null && lastSeen != null)
                return Services.Localization.Loc.F("Options.Subscription.Computer.ActivatedSeen", LocDates.Medium(activated.Value), Services.Localization.Loc.MonthDay(lastSeen.Value));
            if (activated != null) return Services.Localization.Loc.F("Options.Subscription.Computer.Activated", LocDates.Medium(activated.Value));
            return lastSeen == null ? "" : Services.Localization.Loc.F("Options.Subscription.Computer.Seen", Services.Localization.Loc.MonthDay(lastSeen.Value));
        }
    }

    /// <summary>One sweep category under the timeline: the count and the rows behind it.</summary>
    public class TimelineCat
    {
        public string Label { get; set; }
        public string Count { get; set; }
        /// <summary>
        /// Both lists start empty, so a category with nothing behind it binds an empty list, never
        /// null.
        /// </summary>
        public List<string> Items { get; set; } = new List<string>();
        public List<TimelineDetection> Detections { get; set; } = new List<TimelineDetection>();
    }
    /// <summary>A detection row on the timeline; one still in quarantine can be restored.</summary>
    public class TimelineDetection
    {
        /// <summary>
        /// May be null; CanRestore then reports false because both checks read through the
        /// null-conditional.
        /// </summary>
        public Services.Reputation.DetectionRef Data { get; set; }
        /// <summary>
        /// Set by From: name and file name joined by ' · ', or whichever of the two exists, or
        /// empty when neither does.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Restore needs both a quarantine ID and a path; either one null or empty hides the
        /// option.
        /// </summary>
        public bool CanRestore =>
            !string.IsNullOrEmpty(Data?.QuarantineId) && !string.IsNullOrEmpty(Data?.Path);

        /// <summary>From a carried detection: its file name beside its name when it has both.</summary>
        public static TimelineDetection From(Services.Reputation.DetectionRef d) =>
            new TimelineDetection
            {
                Data = d,
                Text = string.IsNullOrEmpty(d.FileName) ? (d.Name ?? "")
                    : (string.IsNullOrEmpty(d.Name) ? d.FileName : d.Name + " · " + d.FileName),
            };
    }
}
