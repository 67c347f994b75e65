/*
 * Builds the results screen after a scan. Each visible category becomes a ResultRow whose state,
 * description, item text and size come from counts, watchdog outcomes and skip lists. The rows are
 * then ordered by state and shown in a ResultsViewModel, or a clean-PC completion view is returned
 * when nothing needs attention. Spyware findings become ExtraItems with detection references;
 * LookupDefinitions caches definition matches in _matches, which QuickCheckItem only reads, so a
 * path must be looked up before its item is built to get hashes. Monitoring software found among
 * new extras or older spyware items triggers a modal prompt, and categories not fully checked are
 * logged and sent as telemetry once per key.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Microsoft.Practices.ServiceLocation;
using FennoLin.ViewModels.NewUi.Screens;
using Services.Utils;
using Services.Models;

namespace FennoLin.ViewModels.NewUi.Live
{
    public partial class NewUiController : BindableBase
    {
        /// <summary>
        /// Chooses the installer by current rights: without admin the picks go through
        /// Services.Admin.DriversViaService, with admin a new service from NewOptionalDriverService
        /// installs them directly; both return the same report type.
        /// </summary>
        Services.DriversUpdater.OptionalDriverInstallReport InstallOptionalDrivers(List<Services.DriversUpdater.OptionalDriver> picks)
        {
            if (!IsAdminNow())
                return Services.Admin.DriversViaService.Install(picks);
            return NewOptionalDriverService().Install(picks);
        }

        /// <summary>
        /// Drops drivers that DriverNames.OlderThanInstalled reports as older than the installed
        /// one, logging each with the installed provider, version and date (yyyy-MM-dd, empty when
        /// there is no date). The Where is lazy, so the logging happens each time the result is
        /// enumerated, not when this method is called.
        /// </summary>
        static IEnumerable<Services.DriversUpdater.OptionalDriver> NotOlder(IEnumerable<Services.DriversUpdater.OptionalDriver> found)
        {
            return found.Where(d =>
            {
                if (!Services.DriversUpdater.DriverNames.OlderThanInstalled(d))
                    return true;
                Log($"[drivers] not listed (older than installed): {d.Title} vs {d.InstalledProvider} {d.InstalledVersion} {d.InstalledDate?.ToString("yyyy-MM-dd")}");
                return false;
            });
        }

        /// <summary>
        /// Optional driver items start checked only when the always-include setting is on, and keep
        /// the driver object itself in Data.
        /// </summary>
        static ExtraItem OptionalDriverItem(Services.DriversUpdater.OptionalDriver d) => new ExtraItem
        {
            Name = Services.DriversUpdater.DriverNames.Friendly(d),
            Detail = Services.DriversUpdater.DriverNames.Details(d),
            Data = d,
            Optional = true,
            Checked = Services.DriversUpdater.DriverUpdatesSetting.AlwaysInclude,
        };

        /// <summary>
        /// True only when there is at least one flag and every flag contains "leftover" or "Broken
        /// entry", ignoring case; the count check matters because All returns true on an empty
        /// list, so a flagless item would otherwise count as leftover.
        /// </summary>
        static bool OnlyLeftover(Services.Persistence.PersistenceItem i)
        {
            return i.Flags.Count > 0 && i.Flags.All(f => f.IndexOf("leftover", StringComparison.OrdinalIgnoreCase) >= 0 || f.IndexOf("Broken entry", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Creates the definitions repository on first use and returns null when it is unavailable
        /// or the path has no match. A match for a non-null path is stored in _matches, replacing
        /// any earlier entry; the result is the definition's name, or the localized generic
        /// known-spyware text when the name is empty.
        /// </summary>
        string LookupDefinitions(string path)
        {
            if (_defs == null)
                _defs = new Services.Reporsitories.FileSpywareDefinitionRepository();
            if (!_defs.IsRepositoryAvailable)
                return null;
            var def = _defs.LookupFile(path);
            if (def != null && path != null)
                _matches[path] = def;
            if (def == null)
                return null;
            if (!string.IsNullOrEmpty(def.Name))
                return def.Name;
            return Services.Localization.Loc.T("Scan.Detail.KnownSpyware");
        }

        /// <summary>
        /// The threat is prefixed to the detail only when there is a path and the threat differs
        /// from the item's name, so threat "X" on a finding named "Y" gives "X · place · detail",
        /// while a threat equal to the name gives just "place · detail".
        /// </summary>
        ExtraItem QuickCheckItem(Services.QuickCheck.QuickFinding q)
        {
            bool hasKnownThreat = q.Path != null && !string.IsNullOrEmpty(q.Threat) && q.Threat != q.Name;
            var item = new ExtraItem
            {
                Name = q.Name,
                Detail = (hasKnownThreat ? q.Threat + " · " : "") + q.Place + " · " + q.Detail,
                Data = q,
                ThreatName = q.Threat,
                Monitoring = Services.SecurityExtras.Stalkerware.IsMonitoring(q.Threat),
            };
            // Path and hashes come only from a definition cached earlier by LookupDefinitions;
            // without one the detection carries just the threat name and the "quickcheck" source.
            Services.Models.Antispyware.FileSpywareDefinition def = null;
            if (q.Path != null)
                _matches.TryGetValue(q.Path, out def);
            if (q.Threat != null)
                item.Detection = new Services.Reputation.DetectionRef { Name = q.Threat, Path = def != null ? q.Path : null, Md5 = def?.Md5, Sha256 = def?.Sha256, Source = "quickcheck" };
            // A definition marked suspicious-new leaves the item unchecked, flags the detection,
            // and wraps the detail in the suspicious-new text.
            if (def != null && def.IsSuspiciousNew)
            {
                item.Checked = false;
                item.Detection.SuspiciousNew = true;
                item.Detail = Services.Localization.Loc.F("Scan.Detail.SuspiciousNew", item.Detail);
            }
            // The protected-file check runs only for findings with both a path and a threat; a
            // non-null reason unchecks the item, wraps its detail in the check-before-removing
            // text, and reports the detection with that reason.
            string cantRemove = q.Path != null && q.Threat != null ? Services.Antispyware.ProtectedFiles.Reason(q.Path) : null;
            if (cantRemove != null)
            {
                item.Checked = false;
                item.Detail = Services.Localization.Loc.F("Scan.Detail.CheckBeforeRemoving", item.Detail);
                if (item.Detection != null)
                    Services.Antispyware.ProtectedFiles.Report(item.Detection, cantRemove);
            }
            return item;
        }

        /// <summary>
        /// Gives a "scan" detection only for file-spyware items that carry a spyware record,
        /// copying its name, path, hashes and suspicious-new mark; any other error item gives null.
        /// </summary>
        static Services.Reputation.DetectionRef DetectionOf(IErrorItem i)
        {
            var f = i as FileSpywareErrorItem;
            if (f?.FileSpyware == null) return null;
            return new Services.Reputation.DetectionRef { Name = f.FileSpyware.Name, Path = f.FileSpyware.Path, Md5 = f.FileSpyware.Md5, Sha256 = f.FileSpyware.Sha256, Source = "scan", SuspiciousNew = f.FileSpyware.SuspiciousNew };
        }

        /// <summary>
        /// Row text for a file-spyware item, built from its path plus the suspicious-new and
        /// protected-reason markers; null for other items.
        /// </summary>
        static string SpywarePath(IErrorItem i)
        {
            var f = i as FileSpywareErrorItem;
            if (f?.FileSpyware == null) return null;
            return Services.Utils.ResultRows.SpywareLine(f.Path, f.FileSpyware.SuspiciousNew, f.FileSpyware.ProtectedReason);
        }

        /// <summary>
        /// Behind the "stalkerware" flag, collects monitoring items from all new extra lists and
        /// old spyware items whose issue or description matches, and returns without a prompt when
        /// neither has any. The prompt names the first match, new items before old. Any answer
        /// other than 1 unchecks the new items and clears ShouldFix on the old ones; Act shows the
        /// remove text for 1 and the not-now text otherwise, with 2500 passed to the outcome.
        /// </summary>
        void AskAboutMonitoringSoftware()
        {
            if (!Services.FeatureFlags.IsOn("stalkerware"))
                return;
            var mon = _extras.Values.SelectMany(l => l).Where(e => e.Monitoring).ToList();
            var oldMon = OldItems("spyware").Where(i => Services.SecurityExtras.Stalkerware.IsMonitoring(i.Issue) || Services.SecurityExtras.Stalkerware.IsMonitoring(i.Description)).ToList();
            if (mon.Count == 0 && oldMon.Count == 0)
                return;
            string name = mon.Select(m => m.ThreatName).Concat(oldMon.Select(o => o.Issue)).First();
            var popup = new Views.NewUi.AlertPopupWindow(Views.NewUi.AlertContent.Monitoring(Services.Localization.Loc.F("Scan.Monitoring.Name", name), Services.Localization.Loc.T("Scan.Monitoring.What"), new[] { Services.Localization.Loc.T("Scan.Monitoring.Records") }))
            {
                Owner = System.Windows.Application.Current?.MainWindow,
                Answered = choice =>
                {
                    if (choice != 1)
                    {
                        foreach (var m in mon) m.Checked = false;
                        foreach (var o in oldMon) o.ShouldFix = false;
                    }
                },
                Act = choice => new Views.NewUi.PopupOutcome(choice == 1 ? Services.Blocker.PopupResultText.MonitoringRemove : Services.Blocker.PopupResultText.MonitoringNotNow, 2500)
            };
            // ShowDialog blocks until the prompt closes, so the unchecking above has happened by
            // the time this method returns.
            popup.ShowDialog();
        }

        /// <summary>
        /// Until a scan exists and results are to be shown, returns the scan view model, or Frame
        /// when that is null. Rows are built once and cached in _results; later calls reuse them
        /// and only refresh Pro status, tiles, counts, commands and selection. A clean PC returns a
        /// new CompleteViewModel instead, while the cached rows stay for later calls.
        /// </summary>
        object BuildResults()
        {
            if (_scan == null || !_resultsShown)
                return (object)_scanVm ?? Frame;
            var v = _results ?? new ResultsViewModel();
            if (_results == null)
            {
                var rows = new List<ResultRow>();
                foreach (var c in VisibleCats())
                {
                    var row = BuildResultRow(c);
                    if (row != null) rows.Add(row);
                }
                // Driver extras follow the always-include setting; when it is on only the optional
                // drivers row is checked, and when it is off every drivers row is unchecked
                // whatever its state.
                bool includeDrivers = Services.DriversUpdater.DriverUpdatesSetting.AlwaysInclude;
                foreach (var e in Extra(OptionalDriversCat.Key))
                    e.Checked = includeDrivers;
                if (includeDrivers)
                    foreach (var r in rows.Where(r => (string)r.Data == "drivers" && r.IsOptional))
                        r.IsChecked = true;
                else
                    foreach (var r in rows.Where(r => (string)r.Data == "drivers"))
                        r.IsChecked = false;
                // OrderBy is stable, so rows whose states share an order keep the VisibleCats
                // order.
                v.Categories.AddRange(rows.OrderBy(r => Services.Utils.ResultRows.Order(r.State)));
                foreach (var r in v.Categories)
                    HookResultRow(v, r);
                _results = v;
            }
            v.IsPro = IsPro;
            BuildTiles(v);
            v.RaiseRowsChanged();
            var categories = v.Categories;
            var present = categories.Where(r => r.IsFound || r.IsSeparate).ToList();
            // Pairs each row's state with its headline count: the drivers row uses
            // DriversHeadlineCount, found or separate rows use their category count, and all other
            // rows count 0. Headline and IsCleanPc both read these pairs.
            var shown = categories.Select(r => new KeyValuePair<ResultRowState, int>(r.State, (string)r.Data == "drivers" ? Services.Utils.ResultRows.DriversHeadlineCount(r.State, CountOf("drivers")) : r.IsFound || r.IsSeparate ? CountOf((string)r.Data) : 0)).ToList();
            int issues = Services.Utils.ResultRows.Headline(shown);
            if (Services.Utils.ResultRows.IsCleanPc(shown))
                return new CompleteViewModel
                {
                    Title = Services.Localization.Loc.T("Scan.Results.PcClean.Title"),
                    Recovered = Services.Localization.Loc.P("Scan.Results.PcClean.Checked", categories.Count(r => r.IsClean)),
                    ShowCarlsNote = false,
                    CloseCommand = new DelegateCommand(() => Go("home", clearBack: true)),
                    UpsellLine = IsPro ? null : Services.QuickCheck.ScanLocations.UpsellLine(SafeMorePlaces()),
                    UpgradeCommand = new DelegateCommand(() => GetPro("spywarescan", "pcclean"))
                };
            // The issue count goes with the number of not-checked rows; the _sub fields below are
            // refreshed on every call from the rows present now.
            v.SetIssueCount(issues, categories.Count(r => r.IsNotChecked));
            int cookieCount = present.Any(r => (string)r.Data == "cookies") ? CountOf("cookies") : 0;
            _subCookies = cookieCount;
            _subNames = present.Select(r => r.Name).ToList();
            _subNotChecked = categories.Any(r => r.IsNotChecked);
            v.BackCommand = new DelegateCommand(() => Go("home", clearBack: true));
            v.CleanCommand = new DelegateCommand(Clean);
            v.ShowSecurityLocked = !IsPro && Services.FeatureFlags.IsOn("securitychecks");
            v.ShowFreeLimit = !IsPro && categories.Any(r => (string)r.Data == "quickcheck");
            v.GetProCommand = GetProFor("results");
            // Null or non-openable rows do nothing and Pro-locked rows open the upgrade flow;
            // otherwise software goes to SoftwareUpdatesKey, dlls to "dlls", program categories to
            // "programs:" plus the key, and anything else to "detail:" plus the key.
            v.OpenCategoryCommand = new DelegateCommand<ResultRow>(r =>
            {
                if (r == null || !r.IsOpenable) return;
                if (r.IsPro) { GetPro("securitychecks", "results"); return; }
                string key = (string)r.Data;
                Go(key == "software" ? SoftwareUpdatesKey : key == "dlls" ? "dlls" : IsProgramCategory(key) ? "programs:" + key : "detail:" + key);
            });
            UpdateSelected(v);
            return v;
        }

        /// <summary>
        /// Builds one category row, or returns null when its final state isn't shown. Pro-only
        /// categories for free users and disabled features count 0 items.
        /// </summary>
        ResultRow BuildResultRow(Cat c)
        {
            bool isPro = c.ProOnly && !IsPro;
            bool off = !Services.FeatureFlags.IsOn(c.Feature);
            int count = isPro || off ? 0 : CountOf(c.Key);
            // Junk and cookies each check their own folder walk for a time-budget stop; only a
            // timed-out cookie walk also marks its category as not completed.
            bool timedOutFolders = c.Key == "junk" && Services.Utils.FileWalk.IsTimedOut("Junk Files") || c.Key == "cookies" && Services.Utils.FileWalk.IsTimedOut("Tracking Cookies");
            List<ScanSkip> skipped;
            var outcome = OutcomeOf(c.Key, out skipped);
            bool completed = CategoryCompleted(c.Key) && !(c.Key == "cookies" && timedOutFolders);
            var state = Services.Utils.ResultRows.StateOf(isPro, off, completed, outcome, count);
            // Software state is remapped by SoftwareState, then a not-checked enabled software row
            // whose update scan has other findings becomes Separate; swOutOfDate also forces a
            // not-checked report below.
            if (c.Key == "software")
                state = Services.Utils.ResultRows.SoftwareState(state);
            bool swOutOfDate = c.Key == "software" && state == ResultRowState.NotChecked && !off && _scan?.SoftwareUpdateScan?.HasOtherFindings == true;
            if (swOutOfDate)
                state = ResultRowState.Separate;
            // Windows Update drivers are queried only for the drivers row when it is neither
            // Pro-locked nor off, and their count feeds DriversState, the optional description and
            // the items text.
            int driversAvailable = c.Key == "drivers" && !isPro && !off ? WindowsUpdateDrivers().Count : 0;
            if (c.Key == "drivers")
                state = Services.Utils.ResultRows.DriversState(state, driversAvailable);
            if (!Services.Utils.ResultRows.IsShown(state)) return null;
            // Size is computed only for Found rows.
            long bytes = state == ResultRowState.Found ? RowBytes(c.Key, false) : 0L;
            string desc = c.Description;
            string outcomeDesc = Services.Utils.ResultRows.OutcomeDescription(state, completed, off, outcome, skipped, timedOutFolders);
            var nc = Extra(c.Key) as NotCheckedList;
            // The software still-checking text is set first and can still be replaced by the chain
            // below.
            if (c.Key == "software" && _scan?.SoftwareUpdateScan?.Reason == Services.Models.SoftwareScanReason.StillChecking)
                desc = Services.Localization.Loc.T("Scan.Results.Software.StillChecking");
            // Description priority: for an enabled not-checked row with a NotCheckedList, the
            // cancelled, failed or no-response text; otherwise the outcome description; otherwise
            // the per-category clean texts or the optional drivers count.
            if (state == ResultRowState.NotChecked && !off && nc != null)
                desc = Services.Localization.Loc.T(nc.Reason == NotCheckedReason.Cancelled ? "Scan.Results.NotChecked.Cancelled" : nc.Reason == NotCheckedReason.Failed ? "Scan.Results.NotChecked.Failed" : "Scan.Results.NotChecked.NoResponse");
            else if (outcomeDesc != null)
                desc = outcomeDesc;
            else if (state == ResultRowState.Clean && c.Key == "quickcheck")
                desc = Services.Localization.Loc.T("Scan.Results.Clean.QuickCheck");
            else if (state == ResultRowState.Clean && c.Key == "dlls")
                desc = Services.Localization.Loc.T("Scan.Results.Clean.Dlls");
            else if (state == ResultRowState.Clean && c.Key == UnusedStartupKey)
                desc = Services.Localization.Loc.T(_startupStillLearning ? "Scan.Results.Clean.UnusedStartupLearning" : "Scan.Results.Clean.UnusedStartup");
            else if (state == ResultRowState.Clean && c.Key == ExtraCopiesKey)
                desc = Services.Localization.Loc.T("Scan.Results.Clean.ExtraCopies");
            else if (state == ResultRowState.Optional && c.Key == "drivers")
                desc = Services.Localization.Loc.F("Scan.Results.Drivers.UpdatesOnlyCount", Services.Localization.Loc.N(driversAvailable));
            // A drivers check still running overrides every description chosen above.
            if (c.Key == "drivers" && _driversStillChecking)
                desc = Services.Localization.Loc.T("Scan.Results.Drivers.StillChecking");
            // The optional drivers row gets no items text because its count is already in the
            // description; other drivers rows combine found items and available drivers through
            // DriversItems.
            string items = state == ResultRowState.Optional && c.Key == "drivers" ? null : Services.Utils.ResultRows.ItemsText(state, c.Key == "drivers" ? Services.Utils.ResultRows.DriversItems(count, driversAvailable) : count);
            if (c.Key == "software")
                SoftwareRowTexts(state, ref desc, ref items);
            // Not-checked rows, out-of-date software and rows with any skipped items are reported,
            // but never for a disabled feature.
            if (state == ResultRowState.NotChecked || swOutOfDate || skipped?.Count > 0)
            {
                if (!off)
                    ReportNotChecked(c.Key, outcome, nc, timedOutFolders, skipped);
            }
            // For cookies, a browser holding files open replaces retry with close-and-check when
            // BrowserCookieType recognizes it, and adds a second action to check once it closes.
            var inUseBrowser = c.Key == "cookies" ? Services.Utils.ResultRows.BrowserInUse(skipped) : null;
            string key = c.Key;
            var row = new ResultRow
            {
                Data = c.Key,
                Name = c.Name,
                State = state,
                Description = desc,
                Items = items,
                Size = bytes > 0 ? FormatBytes(bytes) : null,
                IsChecked = Services.Utils.ResultRows.DefaultChecked(state),
                CanRetry = state == ResultRowState.NotChecked && !off && !isPro && !IsOldCategory(c.Key),
                RetryCommand = new DelegateCommand(() => RetryCategory(key))
            };
            if (inUseBrowser != null && BrowserCookieType(inUseBrowser) != null)
            {
                row.CanRetry = true;
                row.RetryLabel = Services.Localization.Loc.F("Scan.Results.CloseAndCheck", inUseBrowser);
                row.RetryCommand = new DelegateCommand(() => CloseBrowserAndCheckCookies(inUseBrowser));
                // The second label already reads as waiting when _waitingForBrowser equals this
                // browser, so a rebuilt row shows a pending wait.
                row.SecondLabel = _waitingForBrowser == inUseBrowser ? Services.Localization.Loc.F("Scan.Results.CheckWhenClosed.Waiting", inUseBrowser) : Services.Localization.Loc.F("Scan.Results.CheckWhenClosed", inUseBrowser);
                // The lambda captures row so its label switches to waiting right after the wait is
                // requested.
                row.SecondCommand = new DelegateCommand(() =>
                {
                    CheckCookiesWhenBrowserCloses(inUseBrowser);
                    row.SecondLabel = Services.Localization.Loc.F("Scan.Results.CheckWhenClosed.Waiting", inUseBrowser);
                });
            }
            // A separate software row becomes selectable when auto-update picks exist, and starts
            // checked only if some software is already selected.
            if (c.Key == "software" && state == ResultRowState.Separate)
            {
                var picks = Services.SoftwareUpdater.AutoUpdatePrograms.Picks(_scan?.SoftwareUpdateScan);
                if (picks.Count > 0)
                {
                    row.SelectableSeparate = true;
                    row.Description = Services.Localization.Loc.T("Scan.Results.Software.WithClean");
                    row.IsChecked = SelectedCountOf("software") > 0;
                }
            }
            return row;
        }

        /// <summary>
        /// Junk and spyware each merge two watchdog keys. The greatest outcome wins, comparing enum
        /// values upward from Checked, and skips from all sub-keys are combined; a NotCheckedList
        /// extra forces Unfinished regardless.
        /// </summary>
        Services.Utils.CategoryOutcome OutcomeOf(string key, out List<ScanSkip> skipped)
        {
            string[] subKeys = key == Junk ? new[] { Junk, Services.Shared.AppInfo.ScanKeys.AppleJunk } : key == Spyware ? new[] { Spyware, Services.Shared.AppInfo.ScanKeys.SpywareExtras } : new[] { key };
            var o = Services.Utils.CategoryOutcome.Checked;
            skipped = new List<ScanSkip>();
            foreach (var k in subKeys)
            {
                IReadOnlyList<ScanSkip> skips;
                var co = ScanWatchdog.OutcomeOf(k, out skips);
                if (co > o)
                    o = co;
                skipped.AddRange(skips);
            }
            if (Extra(key) is NotCheckedList)
                o = Services.Utils.CategoryOutcome.Unfinished;
            return o;
        }

        /// <summary>
        /// Skips software while its update scan is still checking. _notCheckedReported.Add returns
        /// false for a key already in the set, so each key is logged and sent at most once while it
        /// stays there.
        /// </summary>
        void ReportNotChecked(string key, Services.Utils.CategoryOutcome outcome, NotCheckedList nc, bool timedOut, List<ScanSkip> skipped)
        {
            if (key == "software" && _scan?.SoftwareUpdateScan?.Reason == Services.Models.SoftwareScanReason.StillChecking)
                return;
            if (!_notCheckedReported.Add(key))
                return;
            var inUse = skipped?.FirstOrDefault(s => s.Why == "in use");
            string browser = Services.Utils.ResultRows.BrowserInUse(skipped);
            // Reason priority: an in-use skip, then the NotCheckedList reason, then "Software"
            // plus the update scan's state and reason; a Checked outcome gives FolderBudget when
            // timed out, Unfinished when the engine completed or the category isn't old, else
            // EngineUnfinished. Any other outcome becomes "Watchdog" plus its name, such as
            // "WatchdogUnfinished".
            string reason = inUse != null ? "in_use" : nc != null ? nc.Reason.ToString() : key == "software" && _scan?.SoftwareUpdateScan != null ? "Software" + _scan.SoftwareUpdateScan.State + "." + _scan.SoftwareUpdateScan.Reason : outcome == Services.Utils.CategoryOutcome.Checked ? timedOut ? "FolderBudget" : (_engineCompleted || !IsOldCategory(key) ? "Unfinished" : "EngineUnfinished") : "Watchdog" + outcome;
            // The skipped entry lists at most five items, each passed through ScanWatchdog.Scrub
            // and followed by its reason in parentheses.
            var detail = new Dictionary<string, string> { { "category", key }, { "reason", reason }, { "outcome", outcome.ToString() }, { "skipped", string.Join(", ", (skipped ?? new List<ScanSkip>()).Take(5).Select(s => ScanWatchdog.Scrub(s.Item) + " (" + s.Why + ")")) }, { "engine_completed", _engineCompleted ? "true" : "false" }, { "mode", ScanWatchdog.Mode } };
            string holder = null;
            if (inUse != null)
            {
                // For an in-use skip, the holder comes from InUseBy when known and is "unknown"
                // otherwise.
                Services.SQLiteUtils.InUseBy.TryGetValue(inUse.Item, out holder);
                detail["item"] = inUse.Item;
                detail["held_by"] = holder ?? "unknown";
                if (browser != null) detail["browser"] = browser;
            }
            Log($"[scan] {key} not fully checked: {reason}" + (inUse != null ? $" - {inUse.Item} held by {holder ?? "unknown"}" : "") + "; skipped: " + detail["skipped"]);
            Services.Utils.UsageStats.ScanNotChecked(key, reason);
            string what = $"Scan category '{key}' not checked: {reason}" + (browser != null ? $" ({browser})" : inUse != null ? $" ({inUse.Item})" : "");
            // Telemetry runs on a background task so building the row doesn't wait for it; the
            // last argument joins key, reason and browser with colons.
            Task.Run(() => Services.Utils.Telemetry.Event("scan_not_checked", what, detail, $"{key}:{reason}:{browser}"));
        }

        /// <summary>
        /// Counts a scan start as a repeat when a last scan record or any completed scan exists;
        /// exceptions are swallowed, so recording usage never stops a scan from starting.
        /// </summary>
        static void UsageScanStarted()
        {
            try
            {
                Services.Utils.UsageStats.ScanStarted(Services.Utils.ScanRecord.Last().HasValue || Services.Utils.ScanRecord.CompletedCount() > 0);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reports junk bytes, cookie count, threats as spyware plus quick-check counts, and the
        /// program count; silent scans are labelled "after-update" instead of the scan type, and
        /// any exception is swallowed.
        /// </summary>
        void UsageScanFinished()
        {
            try
            {
                long junk = Bytes(OldItems("junk"));
                long cookies = CountOf("cookies");
                long threats = CountOf("spyware") + CountOf("quickcheck");
                long programs = Count(OldItems("software"));
                Services.Utils.UsageStats.ScanFinished(_silent ? "after-update" : _scanType, junk, cookies, threats, programs);
            }
            catch (Exception)
            {
            }
        }
    }
}
