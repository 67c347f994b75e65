/*
 * Finds extra clean targets, shows them as ticked rows, cleans the ticked ones under one rescue
 * transaction and records every outcome in a CleanTally that the summaries, activity log and "What
 * was removed" screen read afterwards. The shared state is _tally, also published as
 * CleanTally.Current, plus the _selectedAtClick snapshot and the _browsersSkipped list. BeginTally
 * must run before cleaning so it can take that snapshot. FinishTally must run after cleaning, so
 * items unticked in between (as SkipBrowser does for an open browser) are recorded as skipped
 * because the browser was running. The settings screen rows built here save their ticks as they
 * change, and FindMoreClean reads them back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Services;
using Services.Browsers;
using Services.Cleaning;
using Services.Localization;
using Services.Models;
using Services.Rescue;
using Services.Settings;
using Services.Startup;
using Services.Utils;
using FennoLin.ViewModels.NewUi.Screens;

namespace FennoLin.ViewModels.NewUi.Live
{
    public partial class NewUiController
    {
        /// <summary>
        /// Only one browser is watched at a time; it returns at once if a wait is already running,
        /// there is no shell, or the name matches no known browser by display or process name.
        /// </summary>
        private void CheckCookiesWhenBrowserCloses(string browser)
        {
            if (_waitingForBrowser != null || _shell == null) return;
            var info = OpenBrowsers.All.FirstOrDefault(x => x.DisplayName == browser || x.ProcessName == browser);
            if (info == null) return;
            _waitingForBrowser = browser;
            Log("[browsers] waiting for " + browser + " to close, then checking its cookies");
            // The four-hour cap ends the background task even if the browser never closes.
            var until = DateTime.UtcNow.AddHours(4);
            Task.Run(async () =>
            {
                // Polls every three seconds for as long as LiveRoot still returns something for
                // this browser.
                while (DateTime.UtcNow < until && OpenBrowsers.LiveRoot(info) != null)
                    await Task.Delay(3000);
                // The flag is cleared before the shell is told, so a new wait can start; any
                // failure in the notification is swallowed.
                _waitingForBrowser = null;
                try { _shell.OnScanErrorsUpdated(); } catch { }
            });
        }
        /// <summary>
        /// Unticks this browser's extra clean rows and every scan error item whose browser resolves
        /// to b.Id; a null Items list counts as empty. When tell is true the display name is added
        /// once.
        /// </summary>
        private void SkipBrowser(BrowserInfo b, bool tell)
        {
            SkipMoreClean(b.Id);
            foreach (var e in ScanErrors())
                foreach (var i in (IEnumerable<IErrorItem>)e.Items ?? new List<IErrorItem>())
                    if (i != null && OpenBrowsers.ForItem(e.Category, i)?.Id == b.Id)
                        i.ShouldFix = false;
            if (tell) lock (_browsersSkipped) if (!_browsersSkipped.Contains(b.DisplayName)) _browsersSkipped.Add(b.DisplayName);
        }
        private string BrowsersSkippedLine()
        {
            // Returns null when nothing was skipped so the caller can leave the line out;
            // otherwise a count plus the names joined, e.g. two entries give "A, B".
            lock (_browsersSkipped) return _browsersSkipped.Count == 0 ? null : Loc.P("Scan.Complete.BrowsersSkipped", _browsersSkipped.Count, string.Join(", ", _browsersSkipped));
        }

        private bool CleanItemOn(CleanItemDef i)
        {
            // With a manual selection the saved value wins, falling back to the scanner's
            // recommended value for ExistingSetting items and to the item default otherwise;
            // without one the default is used and saved values are ignored.
            if (_manualSel != null) return ReadSaved(i.Setting, i.ExistingSetting ? ScannerSettings.Recommended(i.Setting) : i.Default);
            return i.Default;
        }

        private List<ExtraItem> FindMoreClean(System.Threading.CancellationToken t)
        {
            var env = NewCleanEnv(t);
            var admin = IsAdminNow();
            // Without admin rights the NeedsAdmin items are never scanned; each found target
            // becomes one row through CleanExtra.
            return CleanEngine.Scan(CleanItems.All.Where(i => admin || !CleanItems.NeedsAdmin.Contains(i.Id)), CleanItemOn, env).Select(CleanExtra).ToList();
        }

        // One line per thing, the same detail list every category shows: what it is, how much, whether it is
        // fine while the program runs, and whether it can come back.
        private static ExtraItem CleanExtra(CleanTarget t)
        {
            var name = Loc.T(t.Item.NameKey);
            var bits = new List<string>();
            // The count is shown unless the target is a single file with a count of one, so a
            // folder target with one entry still shows "1 item".
            if (t.Kind != TargetKind.SingleFile || t.Count > 1) bits.Add(Loc.P("Clean.Detail.Items", t.Count));
            if (t.Item.Warn) bits.Add(Loc.T(t.Item.WarnKey));
            // A target tied to a browser says it is cleaned while its owner is closed; a null
            // owner becomes an empty name.
            if (t.BrowserId != null) bits.Add(Loc.F("Clean.Detail.WhileClosed", t.Owner ?? ""));
            bits.Add(Loc.T(t.Item.Undo ? "Clean.Detail.Undo" : "Clean.Detail.CantUndo"));
            // The owner prefixes the name when present, Size stays null when no bytes are known,
            // and every row starts ticked.
            return new ExtraItem { Name = string.IsNullOrEmpty(t.Owner) ? name : Loc.F("Clean.Detail.Owner", t.Owner, name), Detail = string.Join(" · ", bits), Size = t.Bytes > 0 ? FormatBytes(t.Bytes) : null, Data = t, Checked = true };
        }
        private long MoreCleanBytes(bool tickedOnly)
        {
            // With tickedOnly false every row counts; rows whose Data is not a CleanTarget add
            // nothing.
            return Extra(MoreCleanKey).Where(x => !tickedOnly || x.Checked).Sum(x => (x.Data as CleanTarget)?.Bytes ?? 0);
        }

        private List<BrowserInfo> MoreCleanBrowsers()
        {
            // Each distinct browser behind a ticked row, resolved once; ids OpenBrowsers.Get does
            // not know are dropped.
            return Extra(MoreCleanKey).Where(x => x.Checked).Select(x => (x.Data as CleanTarget)?.BrowserId).Where(id => id != null).Distinct()
                   .Select(id => OpenBrowsers.Get(id)).Where(b => b != null).ToList();
        }
        private void SkipMoreClean(string browserId)
        {
            foreach (var x in Extra(MoreCleanKey))
                if ((x.Data as CleanTarget)?.BrowserId == browserId) { x.Checked = false; ((CleanTarget)x.Data).Checked = false; }
        }
        private void RecordMoreClean(List<ExtraItem> ticked, CleanReport report)
        {
            // Nothing is recorded without a report (CleanMoreClean returns null when nothing was
            // chosen) or an active tally.
            if (report == null || _tally == null) return;
            foreach (var r in report.Targets)
            {
                // The row's own name, owner prefix included, is preferred over the bare item name.
                var name = ticked.FirstOrDefault(i => i.Data == r.Target)?.Name ?? Loc.T(r.Target.Item.NameKey);
                var where = r.Target.Where;
                // A target skipped for a running browser records only that skip, with at least one
                // item.
                if (r.SkippedRunning) { _tally.Skipped(MoreCleanKey, name, Math.Max(1, r.Target.Count), CleanSkipReason.BrowserRunning, r.Target.Owner, where); continue; }
                // A result with bytes but no removed count still counts as one item, e.g. Removed
                // 0 and Bytes 4096 records 1 item of 4096 bytes.
                if (r.Removed > 0 || r.Bytes > 0) _tally.Removed(MoreCleanKey, name, Math.Max(1, r.Removed), r.Bytes, where);
                // One target can add a removed line and skipped lines for in-use entries and for
                // an error in the same run.
                if (r.InUse > 0) _tally.Skipped(MoreCleanKey, name, r.InUse, CleanSkipReason.InUse, null, where);
                if (r.Error != null) _tally.Skipped(MoreCleanKey, name, 1, CleanSkipReason.Refused, r.Error, where);
                // A target where nothing was removed, in use or refused is recorded as already
                // clean.
                if (r.Removed == 0 && r.Bytes == 0 && r.InUse == 0 && r.Error == null) _tally.Skipped(MoreCleanKey, name, 1, CleanSkipReason.AlreadyClean, null, where);
            }
        }
        private CleanReport CleanMoreClean(List<ExtraItem> ticked, RescueCenter rc)
        {
            // OfType drops the nulls left by rows whose Data is not a CleanTarget.
            var chosen = ticked.Select(x => x.Data as CleanTarget).OfType<CleanTarget>().ToList();
            foreach (var t in chosen) t.Checked = true;     // these go through the clean route even when untouched
            if (chosen.Count == 0) return null;
            // One rescue entry for the run; an item that cannot be undone says why.
            RescueTransaction tx = null;
            try
            {
                // With no rescue center, or if starting the record fails, the clean still runs
                // without an undo record.
                tx = rc?.Begin("Scan & clean", RescueTitle.Plural("Clean.Rescue.Title", chosen.Count));
                tx?.How(RescueTitle.Of("Clean.Rescue.How"));
            }
            catch (Exception e) { Log("[moreclean] rescue", e); tx = null; }
            // Cleaning cannot be cancelled here; the callback gives the text stored for an item
            // that cannot be undone.
            var report = CleanEngine.Clean(chosen, NewCleanEnv(System.Threading.CancellationToken.None), tx, i => Loc.F("Clean.Rescue.NoUndo", Loc.T(i.NameKey)));
            try
            {
                // A transaction with no steps is discarded rather than committed, so no empty
                // rescue entry is kept.
                if (tx != null) { if (tx.Entry.Steps.Count == 0) tx.Discard(); else tx.Commit(); }
            }
            catch (Exception e) { Log("[moreclean] rescue commit", e); }
            // Only the first five failures go into the trace line.
            System.Diagnostics.Trace.WriteLine("[moreclean] removed " + report.Removed + ", " + report.Bytes + " bytes, in use " + report.InUse + (report.SkippedRunning.Count > 0 ? ", skipped (running): " + string.Join(", ", report.SkippedRunning) : "") + (report.Failed.Count > 0 ? ", failed: " + string.Join("; ", report.Failed.Take(5)) : ""));
            return report;
        }

        private void AddMoreCleanSections(ManualViewModel vm)
        {
            // Applications items are left to BuildApplicationsSection, so only the Windows and
            // Browsers groups get sections here; ExistingSetting items are left out.
            if (!FeatureFlags.IsOn(MoreCleanKey)) return;
            foreach (var g in new[] { CleanGroup.Windows, CleanGroup.Browsers })
            {
                // A group with no items adds no section.
                var rows = CleanItems.All.Where(i => i.Group == g && !i.ExistingSetting).Select(CleanCheckItem).ToList();
                if (rows.Count > 0) vm.Sections.Add(new ManualSection
                {
                    Key = MoreCleanKey,
                    Name = Loc.T(g == CleanGroup.Applications ? "Clean.Manual.Section.Applications" : g == CleanGroup.Windows ? "Clean.Manual.Section.Windows" : "Clean.Manual.Section.Browsers"),
                    Unit = "Items",
                    Items = rows
                });
            }
        }
        private ManualSection BuildApplicationsSection()
        {
            // one list: the app scanner's programs plus the cleaner's application items, with one heading per program
            var asv = _scan?.AppScanSettings?.ToList() ?? new List<FennoLin.ViewModels.AppScanner.AppScanSettingViewModel>();
            // Without the feature flag the section holds only the app scanner's programs.
            var junk = FeatureFlags.IsOn(MoreCleanKey) ? CleanItems.All.Where(i => i.Group == CleanGroup.Applications && !i.ExistingSetting).ToList() : new List<CleanItemDef>();
            // Merge returns entries carrying a label, a program heading, a First flag and an Index
            // into one of the two lists chosen by IsJunk.
            var merged = AppSection.Merge(asv.Select(a => a.AppName).ToList(), junk.Select(d => Loc.T(d.NameKey)).ToList(), Loc.T("Scan.Manual.App.JunkFiles"), Loc.Culture);
            var rows = new List<CheckItem>();
            var cleanItems = new List<CheckItem>();
            foreach (var x in merged)
            {
                CheckItem ci;
                // When IsJunk is set, Index points into the app scanner list and the tick is
                // written back to that setting's IsSelected.
                if (x.IsJunk)
                {
                    var a = asv[x.Index];
                    ci = new CheckItem { Key = a, Name = x.Label, IsChecked = a.IsSelected };
                    ci.PropertyChanged += (s, ev) => { if (ev.PropertyName == "IsChecked") a.IsSelected = ci.IsChecked; };
                }
                else { ci = CleanCheckItem(junk[x.Index]); ci.Name = x.Label; cleanItems.Add(ci); }
                // Only the first row of a program carries the heading, so each program is titled
                // once.
                ci.Group = x.First ? x.Program : null;
                rows.Add(ci);
            }
            // AlsoKey turns on the extra clean category only when clean rows exist, and AlsoWhen
            // is checked later against whether any of them is ticked.
            return new ManualSection { Key = "junk", Name = Loc.T("Scan.Manual.Section.Applications"), Unit = "Items", Items = rows, AlsoKey = cleanItems.Count > 0 ? MoreCleanKey : null, AlsoWhen = () => cleanItems.Any(c => c.IsChecked) };
        }
        private static CheckItem CleanCheckItem(CleanItemDef i)
        {
            var why = new List<string>();
            if (i.Warn) why.Add(Loc.T(i.WarnKey));
            if (!i.Undo) why.Add(Loc.T("Clean.Manual.CantUndo"));
            // The hint joins the warning and the cannot-undo note, and is null when neither
            // applies.
            var ci = new CheckItem { Key = i.Setting, Name = Loc.T(i.NameKey), IsChecked = ReadSaved(i.Setting, i.Default), Hint = why.Count == 0 ? null : string.Join(" · ", why) };
            // Every tick change is saved at once, which is what CleanItemOn reads back during a
            // manual selection.
            ci.PropertyChanged += (s, e) => { if (e.PropertyName == "IsChecked") SaveOption(i.Setting, ci.IsChecked); };
            return ci;
        }
        /// <summary>
        /// Every category but "software" counts as a cleanup.
        /// </summary>
        private static bool IsCleanKey(string key) { return key != "software"; }

        private void BeginTally(HashSet<string> on)
        {
            // A fresh tally per run, published as the current one.
            _tally = new CleanTally();
            CleanTally.Current = _tally;
            _selectedAtClick = new List<Tuple<string, IErrorItem>>();

            try
            {
                foreach (var key in new[] { "junk", "cookies", "registry", "spyware" })
                {
                    var logName = key == "spyware" && !IsPro ? "quickcheck" : key;   // the free tier scans with a quick check, so its results and its removals record under that
                    // Selected items are kept with their log name for FinishTally, unselected ones
                    // are recorded as not selected, and monitoring items in spyware are left out
                    // entirely.
                    foreach (var e in OldItems(key))
                        if (e != null) { if (key != "spyware" || !IsMonitoringItem(e)) { if (e.ShouldFix) _selectedAtClick.Add(Tuple.Create(logName, e)); else _tally.RecordNotSelected(logName, e); } }
                }
                foreach (var kv in _extras)
                {
                    if (!IsCleanKey(kv.Key)) continue;          // out-of-date software is not a cleanup, so "What was removed" does not count it
                    // The optional drivers category also counts as switched on when "drivers" is
                    // in the set.
                    var fromOptions = kv.Key == OptionalDriversCat.Key && on.Contains("drivers");
                    foreach (var x in kv.Value.Where(x => !x.Monitoring && !x.Optional))
                    {
                        // Monitoring and optional rows record nothing; a manual-removal row is
                        // always recorded as such, and any other row counts as off in settings
                        // when its category is off or the row is unticked.
                        if (x.Manual) _tally.Skipped(kv.Key, x.Name, 1, CleanSkipReason.ManualRemoval, Loc.T("Engine.Clean.ManualRemoval"), x.Detail);
                        else if (!(on.Contains(kv.Key) || fromOptions) || !x.Checked) _tally.Skipped(kv.Key, x.Name, 1, CleanSkipReason.OffInSettings, null, x.Detail);
                    }
                }
            } catch (Exception ex) { Log("[tally] begin", ex); }
        }
        private void FinishTally()
        {
            if (_tally == null) return;
            try
            {
                // Anything selected at click time whose ShouldFix has since been cleared, as
                // SkipBrowser does, is recorded as skipped because its browser was running.
                foreach (var s in _selectedAtClick.Where(t => !t.Item2.ShouldFix))
                {
                    var e = s.Item2;
                    var browser = CleanTally.BrowserOf(e.Category);
                    // For example, a junk category "Editor temp files" that BrowserOf returns
                    // unchanged gives "Editor".
                    if (s.Item1 == "junk" && browser == e.Category) browser = ((e.Category ?? "").Split(' ')).FirstOrDefault();   // a junk category that is not a browser starts with the program it came from
                    _tally.Skipped(s.Item1, CleanTally.NameOf(e), 1, CleanSkipReason.BrowserRunning, browser, CleanTally.LocationOf(e));
                }
            } catch (Exception e) { Log("[tally] finish", e); }
            // Current is cleared only if no newer tally has replaced this one.
            if (CleanTally.Current == _tally) CleanTally.Current = null;
        }
        private long TallyCount(string key)
        {
            if (_tally == null) return 0;
            // On the paid tier the spyware scan records under "spyware", on the free tier under "quickcheck"; the heading reads either.
            if (key == "quickcheck") return _tally.Count("quickcheck") + (IsPro ? 0 : _tally.Count("spyware"));
            // On the free tier this returns 0 because the quickcheck heading already includes
            // these, e.g. spyware 2 and quickcheck 1 give quickcheck 3 and spyware 0.
            if (key == "spyware") return IsPro ? _tally.Count("spyware") : 0;
            return _tally.Count(key);
        }
        private void LogTally()
        {
            if (_tally == null) return;
            // The activity total adds both keys whatever the tier.
            var spyware = _tally.Count("spyware") + _tally.Count("quickcheck");
            ActivityLog.Add("spyware-removed", spyware);
            ActivityLog.Add("cleaned", 1, _tally.Bytes());
            ActivityLog.Add("clean-run", 1);
            foreach (var c in Cats)
            {
                var n = TallyCount(c.Key);
                // Bytes are logged only for junk, extra clean and Windows cleanup; categories with
                // a count of zero log nothing.
                if (n > 0) ActivityLog.Add("cat:" + c.LogName, n, c.Key == "junk" || c.Key == MoreCleanKey || c.Key == WinCleanupKey ? _tally.Bytes(c.Key) : 0);
            }
        }

        // The Scanner's section of "What was removed": everything removed or fixed, and everything found but not, with why.
        // From a scan's saved snapshot when one is given, the current tally otherwise.
        private object BuildRemoved(string runId)
        {
            List<CleanTally.Line> removed;
            List<CleanTally.Skip> notRemoved;
            DateTime when;
            // Without a run id the live tally is read and the time shown is now.
            if (string.IsNullOrEmpty(runId)) { removed = _tally?.RemovedLines ?? new List<CleanTally.Line>(); notRemoved = _tally?.SkippedLines ?? new List<CleanTally.Skip>(); when = DateTime.Now; }
            else {
                ScanRun run = null;
                // A load failure is logged and, like a missing run, gives empty lists and the
                // current time converted to local.
                try { run = new ScanRunStore().Load().FirstOrDefault(r => r.Id == runId); } catch (Exception e) { Log("[removed] load", e); }
                removed = run?.Removed ?? new List<CleanTally.Line>();
                notRemoved = run?.NotRemoved ?? new List<CleanTally.Skip>();
                when = (run?.WhenUtc ?? DateTime.UtcNow).ToLocalTime();
            }
            var vm = RemovedListViewModel.From(removed, notRemoved,
                k => k == "spyware" ? Loc.T("Scan.Complete.Cat.Spyware") : CatTitle(k),
                FormatBytes, ReasonText);
            vm.Title = Loc.T("Scan.Removed.Title");
            vm.Subtitle = Loc.F("Scan.Removed.When", LocDates.MonthDayTime(when));
            vm.BackCommand = BackCommand;
            return vm;
        }
        private string CatTitle(string key)
        {
            // A name already shown in the results list wins; otherwise the category's name, and
            // for an unknown key the key itself.
            var row = _results?.Categories.FirstOrDefault(r => (string)r.Data == key);
            if (row != null && !string.IsNullOrEmpty(row.Name)) return row.Name;
            var cat = Cats.FirstOrDefault(x => x.Key == key);
            return cat == null ? key : CatName(cat.Key);
        }

        internal List<string> RemovedSummary(CleanTally t)
        {
            var lines = new List<string>();
            if (t == null) return lines;
            foreach (var k in t.Cats())
            {
                var n = t.Count(k);
                var b = t.Bytes(k);
                var title = k == "spyware" || k == "quickcheck" ? Loc.T("Scan.Complete.Cat.Spyware") : CatTitle(k);
                string what;
                // Spyware lists up to three names, e.g. five names show three plus "and 2 more".
                if (k == "spyware" || k == "quickcheck") { var nm = t.Names(k); what = string.Join(", ", nm.Take(3)) + (nm.Count > 3 ? " " + Loc.F("Scan.Complete.AndMore", Loc.N(nm.Count - 3)) : ""); }
                else if (b > 0) what = Loc.P("Scan.Complete.SizeAndItems", n, FormatBytes(b));
                else what = Loc.P(k == "registry" || IsFixKey(k) ? "Scan.Complete.Fixed" : "Scan.Complete.Removed", n);
                lines.Add(Loc.F("Scan.Complete.Line", title, what));
            }
            return lines;
        }
        /// <summary>
        /// Categories whose results are fixes, not removals.
        /// </summary>
        private static bool IsFixKey(string key) { return key == "holes" || key == "sysopt" || key == "netopt" || key == "antivirus" || key == "firewall" || key == "dlls" || key == "driversopt" || key == UnusedStartupKey || key == ExtraCopiesKey; }

        internal List<string> SkippedSummary(CleanTally t)
        {
            var lines = new List<string>();
            if (t == null) return lines;
            // Only what did not get fixed is shown here: not selected is not a missed thing, nothing found needs to be shown.
            var left = t.SkippedLines.Where(s => s.Reason != CleanSkipReason.OffInSettings && s.Reason != CleanSkipReason.AlreadyClean).Sum(s => s.Count);
            // For example, 2 in use and 1 refused beside 5 off in settings give 3 left as is.
            if (left > 0) lines.Add(Loc.P("Scan.Complete.LeftAsIs", left));
            return lines;
        }
    }
}
