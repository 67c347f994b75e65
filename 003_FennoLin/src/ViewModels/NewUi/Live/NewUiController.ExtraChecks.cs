/*
 * Builds the results screens' grouped rows and runs the extra clean-up, driver, optimization and
 * security Find passes for a scan. GroupedRows turns engine items into parent and child rows whose
 * ticks write straight back to each item's ShouldFix and then recount the selection through
 * RefreshSelected. RunExtras queues each pass through RunExtraStep, which wraps it in a shared
 * slot and a watchdog category, and runs them under a semaphore sized by the scan plan. The
 * Windows Update driver search starts first and runs alongside the other passes. It is waited on
 * last, and if it answers late a continuation patches the drivers line and calls RefreshResultRow,
 * as long as the scan ticket is still current.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Prism.Mvvm;
using Services;
using Services.Definitions;
using Services.DriversUpdater;
using Services.Footprints;
using Services.Localization;
using Services.MissingDlls;
using Services.Models;
using Services.Modes;
using Services.Persistence;
using Services.Reputation;
using Services.SecurityChecks;
using Services.TrustRating;
using Services.Updater;
using Services.Utils;
using FennoLin.ViewModels.NewUi.Screens;

namespace FennoLin.ViewModels.NewUi.Live
{
    /// <summary>
    /// Owns the new UI's screens and drives the existing engine.
    /// "The session is the truth": a screen's checkboxes are read straight off the engine
    /// object it scanned, never off a copy.
    /// </summary>
    public partial class NewUiController : BindableBase
    {
        /// <summary>
        /// Collapses what the engine handed over into one row per issue with its entries
        /// underneath, each of which carries its own check; the row's own check covers
        /// all of them, and shows partial when only some are ticked.
        /// </summary>
        private List<ResultDetailRow> GroupedRows(IEnumerable<IErrorItem> items,
            Func<IErrorItem, string> extraSize = null)
        {
            var rows = new List<ResultDetailRow>();
            // Items with a null Issue fall into one group keyed by the empty string. Groups are
            // ordered by total bytes, largest first, and equal sizes are ordered by count, largest
            // first.
            foreach (var group in items.GroupBy(i => i.Issue ?? "")
                                       .OrderByDescending(g => Bytes(g)).ThenByDescending(g => Count(g)))
            {
                // The list is built once so the child handlers, the group sync and the row handler
                // all read and write the same engine items.
                var list = group.ToList();
                var isFiles = list.Any(i => i is FileErrorItem);
                int n = Count(list);
                long size = Bytes(list);

                // The row is assigned only after the children exist, so syncGroup returns early if
                // a child's event fires before the parent row is there.
                ResultDetailRow row = null;
                bool syncing = false;
                // The set row's own check is what it says about its copies - all, some or
                // none - and a copy's tick rolls back into that say-so.
                Action syncGroup = () =>
                {
                    if (row == null) return;
                    // Item1 of the state goes to IsChecked and Item2 to IsPartial. The syncing
                    // flag makes the row's own handler ignore these writes, so a child's tick does
                    // not push back onto every sibling.
                    var s = ResultDetailRow.GroupState(list.Count(x => x.ShouldFix), list.Count);
                    syncing = true;
                    try { row.IsChecked = s.Item1; row.IsPartial = s.Item2; }
                    finally { syncing = false; }
                };

                // At most 300 children are built, taken by LargestFileSize from largest down. With
                // 450 items, 300 rows are shown and ChildrenMore reports the other 150.
                var kids = list.OrderByDescending(i => i.LargestFileSize).Take(300).Select(i =>
                {
                    var f = i as FileErrorItem;
                    var reg = i as RegistryErrorItem;
                    // IsChecked is set in the initializer before any handler is attached, so
                    // building a child never writes to the engine. Name falls back from folder
                    // name to file name to issue text for files, and shows "key › value" for
                    // registry entries that have a value.
                    var c = new ResultDetailRow
                    {
                        Data = i,
                        IsChild = true,
                        IsChecked = i.ShouldFix,
                        Detection = DetectionOf(i),
                        Path = SpywarePath(i),
                        Name = f != null ? (!string.IsNullOrEmpty(f.FolderName) ? f.FolderName : (f.FileName ?? IssueText(f)))
                             : reg != null ? (string.IsNullOrEmpty(reg.Value) ? reg.Key : reg.Key + " › " + reg.Value)
                             : i.Description,
                        Items = f != null ? Loc.P("Scan.Detail.Files", (long)f.FileCount) : null,
                        Size = f != null && f.TotalSize > 0 ? FormatBytes((long)f.TotalSize) : extraSize?.Invoke(i)
                    };
                    c.PropertyChanged += (s, e) =>
                    {
                        if (e.PropertyName != nameof(ResultDetailRow.IsChecked)) return;
                        // The tick goes straight onto the engine item, which is the value the fix
                        // later reads.
                        i.ShouldFix = c.IsChecked;
                        // A copy moved - say where the group stands now, unless the move itself
                        // was the group ticking or unticking all of them.
                        if (!syncing) syncGroup();
                        RefreshSelected();
                    };
                    return c;
                }).ToList();

                var head = list.OfType<FileErrorItem>().OrderByDescending(f => f.TotalSize)
                               .FirstOrDefault(f => !string.IsNullOrEmpty(f.FolderName));
                // Each item counts as one folder. With 4 items and a named head folder, Path reads
                // as the head folder plus 3 more.
                int folders = list.Count;
                row = new ResultDetailRow
                {
                    Data = list,
                    Name = IssueText(list[0]),
                    Children = kids,
                    IsChecked = list.Any(i => i.ShouldFix),
                    IsPartial = ResultDetailRow.GroupState(list.Count(i => i.ShouldFix), list.Count).Item2,
                    Path = isFiles
                        ? (head != null ? (folders > 1 ? Loc.P("Scan.Detail.MoreFolders", (long)(folders - 1), head.FolderName) : head.FolderName) : PlainDescription(group.Key))
                        : PlainDescription(group.Key),
                    Items = Loc.P(isFiles ? "Scan.Detail.Files" : "Scan.Detail.Entries", (long)n),
                    Size = size > 0 ? FormatBytes(size) : null,
                    ChildrenMore = list.Count > kids.Count
                        ? Loc.P("Scan.Detail.ChildrenMore", (long)(list.Count - kids.Count)) : null
                };
                // Ticking the row ticks every copy under it, and unticking unticks them all.
                row.PropertyChanged += (s, e) =>
                {
                    // This returns when syncGroup is the one setting IsChecked, so a partial state
                    // coming up from a child is not turned into "tick everything".
                    if (e.PropertyName != nameof(ResultDetailRow.IsChecked) || syncing) return;
                    syncing = true;
                    try
                    {
                        foreach (var i in list) i.ShouldFix = row.IsChecked;
                        // Setting each child fires that child's handler, which writes ShouldFix
                        // again and calls RefreshSelected while skipping syncGroup. A group of n
                        // children therefore recounts n times, plus once at the end.
                        foreach (var k in kids) k.IsChecked = row.IsChecked;
                        // Partial is cleared after all items match, since the row now speaks for
                        // all of them or none of them.
                        row.IsPartial = false;
                    }
                    finally { syncing = false; }
                    RefreshSelected();
                };
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// The same localized safe note is returned for every type passed in.
        /// </summary>
        private static string PlainDescription(string type)
            => Loc.T("Scan.Detail.SafeNote");

        /// <summary>What an issue is called on screen - the catalogue's own wording for it,
        /// or, where it has none, the English name itself.</summary>
        public static string IssueText(IErrorItem i) => TypeText(i?.Issue);

        /// <summary>The same, for a bare type name, where there may be no item to ask.</summary>
        public static string TypeText(string englishType)
        {
            // A missing or empty type name shows the catalogue's "Other" wording.
            if (string.IsNullOrEmpty(englishType)) return Loc.T("Scan.Category.Type.Other");
            ErrorTypes type;
            // The localized text is used only when the English name maps to a known ErrorTypes
            // value and the catalogue has a key for that value. Otherwise the English name is
            // shown as it is.
            return TypeByName.TryGetValue(englishType, out type)
                   && Loc.HasKey("Scan.Category.Type." + type)
                ? Loc.T("Scan.Category.Type." + type)
                : englishType;
        }

        /// <summary>
        /// Recounts the results' selection and the detail screen's number from the
        /// engine's current checkboxes - called whenever a tick changes.
        /// </summary>
        private void RefreshSelected()
        {
            // Before any results exist there is nothing to recount.
            if (_results == null) return;
            UpdateSelected(_results);
            // Only an open detail screen has its summary pushed, and other screens are left as
            // they are.
            if (Current?.Screen is ResultDetailViewModel detail) detail.SelectedSummary = _results.SelectedSummary;
        }

        /// <summary>
        /// Runs the extras' Find passes with nothing on screen, and hands back how many
        /// things each one found.
        /// </summary>
        public Dictionary<string, int> TestExtras()
        {
            // A fresh extras set is created, and it is the target RunExtras captures.
            _extras = NewExtras();
            // With no ticket, the token is None and every scan-current check passes. A late driver
            // answer is then always accepted.
            RunExtras(null);
            // The counts come from whatever list each key ended with, including not-checked lists
            // from failed or skipped passes.
            return _extras.ToDictionary(k => k.Key, k => k.Value.Count);
        }

        /// <summary>
        /// Runs one extras Find pass inside one of the scan's shared slots and its own
        /// watchdog category: past its hard time limit it is reported as skipped rather
        /// than stalling the scan.
        /// </summary>
        private List<ExtraItem> RunExtraStep(string key, string watchKey,
            Func<CancellationToken, List<ExtraItem>> f, CancellationToken outer)
        {
            // Disposing the slot releases it once the pass finishes or throws, so another step can
            // take it.
            using (ScanPlan.Slot(outer))
                return RunExtraStepCore(key, watchKey, f, outer);
        }

        private List<ExtraItem> RunExtraStepCore(string key, string watchKey,
            Func<CancellationToken, List<ExtraItem>> f, CancellationToken outer)
        {
            // The clock covers the whole pass, including the time spent in watchdog handling.
            var clock = Stopwatch.StartNew();
            ScanTiming.Started(watchKey);
            List<ExtraItem> list;
            using (var scope = ScanWatchdog.Category(watchKey, outer))
            {
                try
                {
                    // GetAwaiter().GetResult() rethrows the pass's own exception rather than an
                    // AggregateException, so the catch clauses below see the real type. A null
                    // result becomes an empty list.
                    list = scope.RunBounded(f).GetAwaiter().GetResult() ?? new List<ExtraItem>();
                }
                catch (OperationCanceledException) when (scope.HitHardLimit && !outer.IsCancellationRequested)
                {
                    // Past its own hard time limit: the watchdog cut it off while the scan
                    // itself is still running, so the result is "skipped", not swallowed.
                    Log("[scan] " + key + " passed its hard time limit (" + scope.Limit + "): skipped");
                    // The filter sends a cut-off here only when the watchdog's hard limit fired
                    // and the outer scan was not cancelled. Any other cancellation falls to the
                    // next clause.
                    list = new NotCheckedList { Reason = NotCheckedReason.NoResponse };
                }
                catch (OperationCanceledException)
                {
                    list = new NotCheckedList { Reason = NotCheckedReason.Cancelled };
                }
                catch (Exception ex)
                {
                    Log("[scan] " + key, ex);
                    // The watchdog category records the exception's type name as its failure.
                    scope.Failed(ex.GetType().Name);
                    // A TimeoutException counts as no response, and any other exception counts as
                    // a failure.
                    list = new NotCheckedList { Reason = ex is TimeoutException ? NotCheckedReason.NoResponse
                                                                                 : NotCheckedReason.Failed };
                }
            }
            // Timing is recorded for every outcome, with the size of whichever list was produced.
            ScanTiming.Add(watchKey, clock.Elapsed, list.Count);
            return list;
        }

        /// <summary>
        /// Runs the extras' Find passes into the current extras set. A pass that throws,
        /// times out or is cancelled comes back as a not-checked list.
        /// </summary>
        /// <param name="only">A category key; the driver search runs only when this is
        /// null or names the drivers.</param>
        private void RunExtras(TaskGuard.Ticket ticket, string only = null)
        {
            // Every write, including the late driver continuation, goes into the set captured
            // here, even if _extras is replaced later.
            var target = _extras;
            var outer = ticket != null ? ticket.Token : CancellationToken.None;
            // The profile's cap on how many clean-up checks run together - the same
            // ScanPlan the engine's categories read.
            int extrasAtOnce = ScanPlan.Current?.ExtrasAtOnce ?? 1;
            var queued = new List<Action>();
            // Every pass except the Windows Update driver search is queued and run together,
            // each inside a slot and a watchdog category. The driver search carries its own
            // budget and is waited on after the rest.
            Action<string, string, Func<CancellationToken, List<ExtraItem>>> StepNow = (key, watchKey, body) =>
                queued.Add(() => target[key] = RunExtraStep(key, watchKey, body, outer));
            OptionalDriverService wuaSvc = NewOptionalDriverService();
            System.Collections.Generic.List<Services.DriversUpdater.OptionalDriver> wua = null;
            object wuaGate = new object();
            // The conditions are checked again inside the task and under a lock, so calls run one
            // at a time and return null when drivers are off, not selected, or cancelled. A
            // cancelled search is swallowed and leaves the result null.
            Func<Task<System.Collections.Generic.List<Services.DriversUpdater.OptionalDriver>>> Wua = () =>
                Task.Run(() =>
                {
                    lock (wuaGate)
                    {
                        // With no manual selection every category runs. With one, only the
                        // selected categories run.
                        if (_manualSel == null || _manualSel.Contains("drivers"))
                            if (FeatureFlags.IsOn("drivers")
                                && FeatureFlags.IsOn(OptionalDriversCat.Feature))
                                if (!outer.IsCancellationRequested)
                                    try { wua = wuaSvc.List(ScanWatchdog.Limits["wua"], outer); }
                                    catch (OperationCanceledException) { }
                        return wua;
                    }
                });

            Task<List<OptionalDriver>> wuaTask = null;
            Stopwatch wuaClock = null;
            if (only == null || only == "drivers")
              if (_manualSel == null || _manualSel.Contains("drivers"))
                if (FeatureFlags.IsOn("drivers") && FeatureFlags.IsOn(OptionalDriversCat.Feature))
                  if (!outer.IsCancellationRequested)
                  {
                    // Any exception while reading the limit is ignored, and the search keeps its
                    // existing timeout.
                    try { wuaSvc.SearchTimeout = ScanWatchdog.Limits["wua"]; } catch (Exception) { }
                    // Task.Run given a function that returns a task unwraps it, so wuaTask
                    // completes with the driver list itself. The search starts before the queued
                    // passes so it runs alongside them.
                    wuaTask = Task.Run(Wua);
                    // This clock measures how much of the driver wait the other passes use up.
                    wuaClock = Stopwatch.StartNew();
                  }

            StepNow(WinCleanupKey, WinCleanupKey, FindWindowsCleanup);
            StepNow(MoreCleanKey, MoreCleanKey, FindMoreClean);
            // This line holds the drivers already known. Windows Update results go to the
            // optional drivers key.
            StepNow("drivers", "drivers", _ => OptionalDriversCat.Found());
            // Each missing DLL becomes a row, and only fixable ones start ticked.
            StepNow("dlls", "missingdlls", t => MissingDllService.Scan(MissingDllService.DefaultCandidates(), 30)
                .Select(d => new ExtraItem { Name = d.Program, Detail = d.Dll + " · " + d.FixLabel,
                                             Data = d, Checked = d.Fixable }).ToList());
            // The optimization lines are gathered once and shared by every pass that asks.
            List<ExtraItem> opt = null;
            object optGate = new object();
            Func<string, List<ExtraItem>> optimizations = cat =>
            {
                // The lines are built once under the lock and reused by every caller; each caller
                // gets the lines of its category (the internet lines for "netopt", the rest for "sysopt").
                lock (optGate)
                    return (opt ?? (opt = SystemOptimization.All().SelectMany(ScreenChanges.Lines)
                        .Select(l => new {
                            Line = l,
                            OptIn = l.Key == "showhidden" || l.Key == "backup" || l.Key == "sethp",
                            // which category the line counts toward
                            Cat = l.Key == "icecleanup" ? MoreCleanKey
                                : l.Key == "continuity" ? "optimizations"
                                : l.Key.StartsWith("bg:") || l.Key.IndexOf("speed", StringComparison.Ordinal) >= 0 ? "netopt"
                                : "sysopt" })
                        .Select(l => new ExtraItem { Name = l.Line.Key, Detail = l.Line.Value,
                            Checked = l.Line.Effective && !l.OptIn,
                            Restore = l.Line.IsAction ? null : (Action)(() => OptionalTweaks.Apply(l.Line.Key, l.Line.Was)),
                            Revert = l.Line.IsAction ? (Func<bool>)null : () => OptionalTweaks.Apply(l.Line.Key, l.Line.Was),
                            Data = l.Line.Remove, RevertDesc = l.Line.IsAction ? null : l.Line.Key,
                            Cat = l.Cat })
                        .ToList())).Where(x => (x.Cat == "netopt") == (cat == "netopt")).ToList();
            };
            // The condition covers only the quick check that follows. The startup step after it is
            // queued in both builds.
            if (!IsPro)
            // The free build's quick check across the categories.
            StepNow("quickcheck", "quickcheck", t => {
                // With a manual selection, the shared optimization lines are built before the
                // quick check whenever either of the two conditions holds.
                if (opt == null && _manualSel != null
                    && (OptionalTweaks.Is("disablenotify") || _manualSel.Contains("suspendix")))
                    optimizations("scratch");
                // With a manual selection, a step passes if it was selected or if StepCat gives it
                // no category. Without a selection no filter is passed.
                return QuickCheckRows(_manualSel != null ? (Func<string, bool>)(s => _manualSel.Contains(s) || StepCat(s) == null) : null); });
            StepNow(UnusedStartupKey, "startup", _ => FindUnusedStartup());
            StepNow(ExtraCopiesKey, ExtraCopiesKey, _ => new ExtraCopiesService().SafeToRemove()
                .Select(i => new ExtraItem { Name = i.Area, Detail = FormatBytes((long)i.Size), Data = i }).ToList());
            // Both optimization steps return their category's lines under the shared "optimizations"
            // watchdog category.
            StepNow("sysopt", "optimizations", _ => optimizations("sysopt"));
            StepNow("netopt", "optimizations", _ => optimizations("netopt"));
            // Only items flagged as issues are kept, and each shows its current status against the
            // recommended one.
            Func<List<SecurityCheckItem>, List<ExtraItem>> sec = l =>
                l.Where(i => i.IsIssue).Select(i => new ExtraItem { Name = i.Name,
                    Detail = i.CurrentStatus + " → " + i.RecommendedStatus, Data = i }).ToList();
            // The security checks report only the items that are issues.
            if (IsPro) StepNow("holes", "securitychecks", t => { var c = new SecurityCheckEngine(); c.Scan(t); return sec(c.Items.ToList()); });
            if (IsPro) StepNow("antivirus", "securitychecks", t => { var c = new SecurityCheckEngine(); c.ScanAntivirusStatus(t); return sec(c.Items.ToList()); });
            if (IsPro) StepNow("firewall", "securitychecks", t => { var c = new SecurityCheckEngine(); c.ScanFirewallStatus(); return sec(c.Items.ToList()); });
            if (IsPro) StepNow("spyware", "spywarescan", t =>
            {
                // Startup entries rated dangerous that are more than leftovers.
                var found = new List<ExtraItem>();
                // This list is also handed to the footprint pass below, so startup entries are
                // collected only once.
                var persistence = FeatureFlags.IsOn("persistence")
                    ? new PersistenceScanner().Scan() : new List<Services.Persistence.PersistenceItem>();
                // Dangerous entries that are only leftovers are dropped.
                found.AddRange(persistence.Where(i => i.Trust == TrustLevel.Dangerous && !OnlyLeftover(i))
                    .Select(i => new ExtraItem { Name = i.Name,
                        Detail = Loc.F("Scan.Spyware.StartupDetail",
                            Services.TrustRating.TrustDisplay.Text(i.Category), i.Note ?? i.Command),
                        Data = i, ThreatName = "Hidden startup item",
                        // An entry with no automatic removal is left to the manual list, unticked.
                        Manual = !PersistenceScanner.HasRemoval(i), Checked = PersistenceScanner.HasRemoval(i)
                    }));
                // When cancelled, the startup rows found so far are returned.
                if (t.IsCancellationRequested) return found;
                // Browser hijacks, one row per browser, profile and setting.
                try
                {
                    // Hits with the same browser, profile and setting collapse into one row built
                    // from the first hit. An exception in the hijack scan is logged and leaves the
                    // rows already found in place.
                    foreach (var g in new Services.Browsers.BrowserHijackService().Scan()
                        .GroupBy(h => h.BrowserId + "|" + h.Profile + "|" + h.Setting))
                    {
                        var h = g.First();
                        found.Add(new ExtraItem { Name = Loc.F(
                                h.Setting == "homepage" ? "Engine.QuickCheck.Hijacked.Homepage"
                                : h.Setting == "search engine" ? "Engine.QuickCheck.Hijacked.Search"
                                : h.Setting == "startup page" ? "Engine.QuickCheck.Hijacked.StartupPage"
                                : "Engine.QuickCheck.Hijacked.Other", h.BrowserName, h.Setting),
                            Detail = h.Value, Data = h, ThreatName = "Browser hijacker" });
                    }
                }
                catch (Exception ex) { Log("[hijack] scan", ex); }
                // Only network settings rated dangerous are reported.
                if (FeatureFlags.IsOn("netsettings"))
                    found.AddRange(new Services.NetworkSettings.NetworkSettingsCheck().Scan()
                        .Where(f => f.Trust == TrustLevel.Dangerous).Select(f => new ExtraItem
                            { Name = f.Name, Detail = Loc.F("Scan.Spyware.NetworkDetail",
                                Services.TrustRating.TrustDisplay.Text(f.Area), f.Detail),
                              Data = f, ThreatName = "Changed network setting" }));
                // The footprint pass reuses the startup entries collected above; startup rows
                // its detections cover give way to the detection's own row.
                if (FeatureFlags.IsOn("footprints") && !t.IsCancellationRequested)
                {
                    // Persistence is replaced with the list already scanned above.
                    var inputs = FootprintInputs.Defaults();
                    inputs.Persistence = () => persistence;
                    var detections = new Services.Footprints.FootprintEngine().Scan(inputs);
                    var covered = new HashSet<Services.Persistence.PersistenceItem>(
                        detections.SelectMany(d => d.Hits).Where(h => h.Item != null).Select(h => h.Item));
                    // A startup row whose entry is among the detections' hits is dropped, so the
                    // threat appears once, under its detection.
                    found.RemoveAll(e => e.Data is Services.Persistence.PersistenceItem it && covered.Contains(it));
                    found.AddRange(detections.Select(d => new ExtraItem { Name = d.ThreatName,
                        Detail = d.Summary, Data = d, ThreatName = d.ThreatName,
                        // The rule's own name, with "footprint" as its source.
                        Detection = new Services.Reputation.DetectionRef { Name = d.ThreatName, Source = "footprint" },
                        Monitoring = Services.SecurityExtras.Stalkerware.IsMonitoring(d.ThreatName) }));
                }
                return found;
            });

            // Every queued pass gets its own task, and the semaphore lets only extrasAtOnce of
            // them run at once. With the default of 1 they run one after another, though each task
            // still holds a pool thread while it waits.
            if (queued.Count > 0)
                using (var gate = new SemaphoreSlim(extrasAtOnce, extrasAtOnce))
                {
                    var tasks = queued.Select(a => Task.Run(() => { gate.Wait();
                        // Each pass's exception is logged inside its task, and anything WaitAll
                        // raises is ignored, so one failing pass does not stop the others.
                        try { a(); } catch (Exception e) { Log("[scan] extra step", e); }
                        finally { gate.Release(); } })).ToArray();
                    try { Task.WaitAll(tasks); } catch (Exception) { }
                }

            // The driver search gets what is left of its own wait once the other passes are
            // done; if it still hasn't answered, the scan goes on and its row is filled in
            // when it does.
            if (wuaTask != null)
            {
                var sw = Stopwatch.StartNew();
                var wuaDrivers = (List<Services.DriversUpdater.OptionalDriver>)null;
                bool inWait;
                // The wait is what remains of OptionalDriversWait since the search started, never
                // below zero. For example, if the wait were 20 s and the other passes took 25 s,
                // the search gets an immediate check only.
                TimeSpan left = OptionalDriversWait - (wuaClock?.Elapsed ?? TimeSpan.Zero);
                if (left < TimeSpan.Zero) left = TimeSpan.Zero;
                try
                {
                    // If the outer token is cancelled, Wait throws. The catch then counts the
                    // search as answered, so no late continuation is set up, and no list is
                    // written.
                    inWait = wuaTask.Wait((int)left.TotalMilliseconds, outer);
                    if (inWait && wuaTask.Status == TaskStatus.RanToCompletion) wuaDrivers = wuaTask.Result;
                }
                catch (Exception ex) { inWait = true; Log("[scan] optional drivers", ex); }
                if (inWait)
                {
                    // A count of -1 records that the search gave back no list.
                    ScanTiming.Add(OptionalDriversCat.Key, sw.Elapsed, wuaDrivers?.Count ?? -1);
                    if (wuaDrivers != null && wuaDrivers.Count > 0)
                        DriverNames.FillInstalled(wuaDrivers, DriverNames.InstalledFromWmi);
                    // The result is stored only while this scan is still the current one, or when
                    // there is no ticket.
                    if (wuaDrivers != null && (ticket == null || _scanGuard.IsCurrent(ticket)))
                        target[OptionalDriversCat.Key] = NotOlder(wuaDrivers).Select(OptionalDriverItem).ToList();
                }
                else if (ticket == null || _scanGuard.IsCurrent(ticket))
                {
                    // From here on the drivers row is marked as still being checked.
                    _driversStillChecking = true;
                    Log("[scan] optional drivers: Windows Update hasn't answered in "
                        + OptionalDriversWait.TotalSeconds + " s; the scan goes on, the row fills in later");
                    // A faulted or cancelled search ends the continuation quietly.
                    wuaTask.ContinueWith(w =>
                    {
                        List<Services.DriversUpdater.OptionalDriver> found = null;
                        try { found = w.Result; } catch (Exception) { return; }
                        if (found == null) return;
                        if (found.Count > 0) DriverNames.FillInstalled(found, DriverNames.InstalledFromWmi);
                        // The result is applied on the UI thread, because it rewrites the extras
                        // set and rebuilds the screen.
                        RunOnUiThread(() =>
                        {
                            // Only into its own line, and only if this scan is still the
                            // current one.
                            if (ticket != null && !_scanGuard.IsCurrent(ticket)) return;
                            if (_manualSel != null && !_manualSel.Contains("drivers")) return;
                            List<ExtraItem> cur;
                            // The line is patched only if it exists. Otherwise it is left as it is.
                            if (!target.TryGetValue("drivers", out cur)) return;
                            if (found.Count == 0) return;
                            var later = NotOlder(found).Select(OptionalDriverItem).ToList();
                            var had = target.TryGetValue(OptionalDriversCat.Key, out var old) ? old.Count : 0;
                            // The exclusion list is cleared whenever either the new or the old
                            // Windows Update entries are present.
                            if (later.Count > 0 || had > 0) ExcludeOnNextScan.Clear();
                            // The Windows Update entries go to their own line, as when the search
                            // answers in time.
                            target[OptionalDriversCat.Key] = later;
                            RefreshResultRow("drivers");
                        });
                    });
                }
            }
        }

        /// <summary>
        /// Replaces one row's entry on the current result list with a freshly built one, and
        /// rebuilds whatever's on screen if that's still the result screen, so the summary's
        /// count, its button and what the detail box lists stay in step with each other. A
        /// key with no matching row adds one; a row that comes back empty is removed.
        /// </summary>
        private void RefreshResultRow(string key)
        {
            // Nothing happens until the results have been shown at least once.
            if (_results == null || !_resultsShown) return;
            var cat = Cats.FirstOrDefault(c => c.Key == key);
            if (cat == null) return;
            // A null row means the category now has nothing to show, and its entry is removed
            // below.
            var row = BuildResultRow(cat);
            // Driver entries start ticked only when the setting says to always include them.
            if (row != null && key == "drivers")
            {
                // Both the entries and an optional row follow the same setting, so the two ticks
                // agree.
                foreach (var e in Extra(OptionalDriversCat.Key)) e.Checked = DriverUpdatesSetting.AlwaysInclude;
                if (row.IsOptional) row.IsChecked = DriverUpdatesSetting.AlwaysInclude;
            }
            // Rows are matched by the category key held in their Data.
            int i = _results.Categories.FindIndex(r => (string)r.Data == key);
            if (i >= 0 && row == null) _results.Categories.RemoveAt(i);
            else if (i >= 0) _results.Categories[i] = row;
            else if (row != null) _results.Categories.Add(row);
            // The new row needs its own handlers, since the replaced one's handlers are not
            // carried over.
            if (row != null) HookResultRow(_results, row);
            var rebuilt = BuildResults();
            // A new holder is assigned only while the results screen is showing. This replaces
            // Current and leaves any other screen alone.
            if (Current?.Key == "results") Current = new ScreenHolder { Key = "results", Screen = rebuilt };
        }

    }
}
