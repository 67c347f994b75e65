/*
 * The rules of the scan results screen: each category row's state from how its check ran, the
 * row texts, the order of the rows, the headline count and the totals and summary lines computed
 * from every row's numbers (what was found, what is ticked).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Services.Localization;

namespace Services.Utils
{
    public class ResultRows
    {
        private static readonly string[] Browsers = { "Chrome", "Firefox", "Edge", "Opera", "Brave", "Vivaldi", "Internet Explorer" };

        /// <summary>One row's numbers, computed once so every part of the screen reads the same.</summary>
        public class RowNumbers
        {
            public ResultRowState State { get; set; }
            public bool Checked { get; set; }
            public bool Selectable { get; set; }
            /// <summary>The count the row shows (0 for rows that found nothing).</summary>
            public int Shown { get; set; }
            /// <summary>How many of its items are ticked.</summary>
            public int Selected { get; set; }
            public long Bytes { get; set; }
            public long SelectedBytes { get; set; }
        }

        /// <summary>The screen's sums over all rows.</summary>
        public class Totals
        {
            /// <summary>Items found in rows that count towards the headline.</summary>
            public int Count { get; set; }
            public long Bytes { get; set; }
            /// <summary>Items the clean will fix: ticked, selectable rows only.</summary>
            public int SelectedCount { get; set; }
            public long SelectedBytes { get; set; }
            public int NotChecked { get; set; }
        }

        /// <summary>The texts built from the totals.</summary>
        public class Lines
        {
            public string Summary { get; set; }
            public string Headline { get; set; }
            public string Subtitle { get; set; }
            public string Size { get; set; }
            public string Count { get; set; }
        }

        /// <summary>
        /// The row's state. ran carries the callers' "feature switched off" flag, found whether the
        /// category completed; outcome is what the watchdog recorded and shown the items found.
        /// </summary>
        public static ResultRowState StateOf(bool proOnly, bool ran, bool found, CategoryOutcome outcome = CategoryOutcome.Checked, int shown = 0)
        {
            if (ran)
                return ResultRowState.NotFound;
            if (proOnly)
                return ResultRowState.NotOffer;
            if (outcome == CategoryOutcome.Unfinished)
                return shown > 0 ? ResultRowState.Cut : ResultRowState.NotChecked;
            if (!found)
                return ResultRowState.NotChecked;
            return shown > 0 ? ResultRowState.Found : ResultRowState.Clean;
        }

        /// <summary>Software with updates found is offered with the clean.</summary>
        public static ResultRowState SoftwareState(ResultRowState state)
        {
            return state == ResultRowState.Found ? ResultRowState.ProgramCandidate : state;
        }

        /// <summary>A drivers row that found no broken driver but has Windows Update offers is optional.</summary>
        public static ResultRowState DriversState(ResultRowState state, int available)
        {
            return state == ResultRowState.Clean && available > 0 ? ResultRowState.Optional : state;
        }

        public static bool IsShown(ResultRowState state)
        {
            return state != ResultRowState.NotFound;
        }

        /// <summary>Only rows with findings to fix start ticked.</summary>
        public static bool DefaultChecked(ResultRowState state)
        {
            return state == ResultRowState.Found;
        }

        /// <summary>Findings first, then what needs a choice, then what was not checked, then clean rows.</summary>
        public static int Order(ResultRowState state)
        {
            switch (state)
            {
                case ResultRowState.Found: return 0;
                case ResultRowState.Cut: return 1;
                case ResultRowState.ProgramCandidate: return 2;
                case ResultRowState.Separate: return 3;
                case ResultRowState.Optional: return 4;
                case ResultRowState.NotChecked: return 5;
                case ResultRowState.NotOffer: return 6;
                case ResultRowState.Clean: return 7;
                default: return 8;
            }
        }

        /// <summary>Optional driver offers are not problems, so only broken drivers count.</summary>
        public static int DriversHeadlineCount(ResultRowState state, int count)
        {
            return state == ResultRowState.Found || state == ResultRowState.Cut ? count : 0;
        }

        public static int DriversItems(int found, int available)
        {
            return found + available;
        }

        public static bool ShowDriverGroup(int count)
        {
            return count > 0;
        }

        public static string DriversBrokenGroupName(int count)
        {
            return Loc.P("Scan.Results.Drivers.Broken", count);
        }

        public static string DriversWindowsUpdateGroupName(int count)
        {
            return Loc.P("Scan.Results.Drivers.WindowsUpdate", count);
        }

        /// <summary>Windows Update drivers are shown when the feature is on and the check gave a real list.</summary>
        public static bool ShowWindowsUpdateDrivers(bool featureOff, bool checkedList, int count)
        {
            return !featureOff && checkedList && count > 0;
        }

        /// <summary>Ticked and partly-ticked flags of a group box.</summary>
        public static Tuple<bool, bool> GroupBox(int ticked, int total)
        {
            return Tuple.Create(ticked > 0, ticked > 0 && ticked < total);
        }

        /// <summary>The items text of rows that hold items; none for the others.</summary>
        public static string ItemsText(ResultRowState state, int count)
        {
            if (count <= 0)
                return null;
            switch (state)
            {
                case ResultRowState.Found:
                case ResultRowState.Cut:
                case ResultRowState.Separate:
                case ResultRowState.ProgramCandidate:
                case ResultRowState.Optional:
                    return Loc.P("Scan.Results.Tile.Items", count);
                default:
                    return null;
            }
        }

        /// <summary>A ticked row with part of its items selected says how many of how many.</summary>
        public static string RowItems(ResultRowState state, int shown, bool isChecked, int selected)
        {
            if (isChecked && selected > 0 && selected < shown)
                return Loc.F("Scan.Results.ItemsOf", Loc.N(selected), Loc.N(shown));
            return ItemsText(state, shown);
        }

        /// <summary>
        /// Why a row is incomplete: a timed-out walk or watchdog stop, a cut, or items skipped along
        /// the way. Null when there is nothing to add or the feature is off.
        /// </summary>
        public static string OutcomeDescription(ResultRowState state, bool completed, bool off, CategoryOutcome outcome, List<ScanSkip> skipped, bool timedOut)
        {
            if (off)
                return null;
            if (state == ResultRowState.Cut)
                return Loc.T("Scan.Results.NotChecked.Unfinished");
            if (state == ResultRowState.NotChecked && (timedOut || outcome == CategoryOutcome.Unfinished))
                return Loc.T("Scan.Results.NotChecked.TimedOut");
            if (completed && skipped != null && skipped.Count > 0 && state != ResultRowState.NotChecked)
                return Loc.P("Scan.Results.Skipped", skipped.Count);
            return null;
        }

        /// <summary>
        /// Whether a category's result is in: its own result, else the engine's end (junk also needs
        /// its folder walk inside budget); software waits for its update check.
        /// </summary>
        public static bool CategoryCompleted(string key, bool engineCompleted, bool junkTimedOut, bool softwareScanning, bool reported)
        {
            if (key == "software" && softwareScanning)
                return false;
            if (reported)
                return true;
            return engineCompleted && !(key == "junk" && junkTimedOut);
        }

        public static int Headline(List<KeyValuePair<ResultRowState, int>> rows)
        {
            return rows.Sum(r => r.Value);
        }

        /// <summary>Clean when nothing counts and every row was checked (or is not offered).</summary>
        public static bool IsCleanPc(List<KeyValuePair<ResultRowState, int>> rows)
        {
            return rows.All(r => r.Value == 0 && (r.Key == ResultRowState.Clean || r.Key == ResultRowState.NotOffer || r.Key == ResultRowState.NotFound));
        }

        /// <summary>The path of a spyware finding with its "new" and "protected" marks.</summary>
        public static string SpywareLine(string path, bool suspiciousNew, string protectedReason)
        {
            var line = path ?? "";
            if (suspiciousNew)
                line += " · " + Loc.T("Scan.Results.Spyware.New");
            if (!string.IsNullOrEmpty(protectedReason))
                line += " · " + Loc.F("Scan.Results.Spyware.Protected", protectedReason);
            return line;
        }

        /// <summary>The browser named by the first item skipped because it was in use, if any.</summary>
        public static string BrowserInUse(List<ScanSkip> skipped)
        {
            return skipped?.Where(s => s.Why == "in use").Select(s => BrowserOf(s.Item)).FirstOrDefault(b => b != null);
        }

        /// <summary>The browsers named by items such as "Chrome cookies", each once.</summary>
        public static List<string> BrowsersOf(IEnumerable<string> items)
        {
            return items.Select(BrowserOf).Where(b => b != null).Distinct().ToList();
        }

        /// <summary>
        /// One line on the browsers an unattended clean left alone: still open, to be cleaned next
        /// time, skipped, or closed since. Null when there is nothing to tell.
        /// </summary>
        public static string OpenBrowsersNote(IEnumerable<string> open, List<string> nextTime, List<string> skipped, List<string> closedAway)
        {
            var parts = new List<string>();
            Action<IEnumerable<string>, string> add = (names, key) =>
            {
                var list = names?.Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
                if (list != null && list.Count > 0)
                    parts.Add(Loc.F(key, string.Join(", ", list)));
            };
            add(open, "Scan.Results.Browsers.Open");
            add(nextTime, "Scan.Results.Browsers.NextTime");
            add(skipped, "Scan.Results.Browsers.Skipped");
            add(closedAway, "Scan.Results.Browsers.ClosedAway");
            return parts.Count == 0 ? null : string.Join(" ", parts);
        }

        public static Totals Sum(IEnumerable<RowNumbers> rows)
        {
            var t = new Totals();
            foreach (var r in rows)
            {
                if (r.State == ResultRowState.NotChecked)
                    t.NotChecked++;
                t.Count += r.Shown;
                t.Bytes += r.Bytes;
                if (r.Checked && r.Selectable)
                {
                    t.SelectedCount += r.Selected;
                    t.SelectedBytes += r.SelectedBytes;
                }
            }
            return t;
        }

        /// <summary>"N items selected (size)" for what the clean will fix; the size is left out when 0.</summary>
        public static string SelectedSummary(long bytes, string size, int count)
        {
            if (count <= 0)
                return Loc.T("Scan.Results.Selected.None");
            return bytes > 0 ? Loc.P("Scan.Results.Selected.CountSize", count, size) : Loc.P("Scan.Results.Selected.Count", count);
        }

        /// <summary>
        /// Under the headline: the room to free and the cookies to remove, else the names of what was
        /// found; a note follows when some parts were not checked.
        /// </summary>
        public static string Subtitle(long bytes, string size, int cookies, List<string> names, bool notChecked)
        {
            var parts = new List<string>();
            if (bytes > 0)
                parts.Add(Loc.F("Scan.Results.Subtitle.Space", size));
            if (cookies > 0)
                parts.Add(Loc.P("Scan.Results.Subtitle.Cookies", cookies));
            if (parts.Count == 0 && names != null && names.Count > 0)
                parts.Add(string.Join(Loc.T("Scan.Results.Scope.Separator"), names));
            if (notChecked)
                parts.Add(Loc.T("Scan.Results.Subtitle.NotChecked"));
            return string.Join(" · ", parts);
        }

        public static Lines TotalLines(Totals t, Func<long, string> format, int cookies, List<string> names, bool notChecked)
        {
            return new Lines
            {
                Summary = SelectedSummary(t.SelectedBytes, format(t.SelectedBytes), t.SelectedCount),
                Headline = t.SelectedBytes > 0 ? Loc.F("Scan.Results.FreeUp", format(t.SelectedBytes)) : Loc.P("Scan.Results.FixItems", t.SelectedCount),
                Subtitle = Subtitle(t.SelectedBytes, format(t.SelectedBytes), cookies, names, notChecked),
                Size = format(t.SelectedBytes),
                Count = Loc.N(t.SelectedCount)
            };
        }

        private static string BrowserOf(string item)
        {
            if (string.IsNullOrEmpty(item))
                return null;
            return Browsers.FirstOrDefault(b => item.StartsWith(b, StringComparison.OrdinalIgnoreCase));
        }
    }
}
