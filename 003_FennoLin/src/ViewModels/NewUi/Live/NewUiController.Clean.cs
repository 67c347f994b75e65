/*
 * Applies the repairs ticked after a scan and records what each one did. Clean collects the ticked
 * non-Pro category keys and clears the ShouldFix flags of unchosen old-scan categories. Without
 * administrator rights it sets aside the fixes that need them as skipped rows and notes. It then
 * shows the progress screen and runs browser closing and FixExtras on a background task, then the
 * scan's own cleaning command. FixExtras sends each category to its own repair path and writes
 * Removed or Skipped rows into _tally and messages into _fixNotes. OnCleanFinished closes the
 * tally once, starts ticked software updates and logs the run; _cleanDone is locked because the
 * background task writes to it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Services.DriversUpdater;
using Services.QuickCheck;
using Services.SecurityChecks;
using Services.SecurityExtras;
using FennoLin.ViewModels.NewUi.Screens;
using Prism.Mvvm;
using Services;
using Services.Browsers;
using Services.Cleaning;
using Services.Localization;
using Services.Models;
using Services.NetworkSettings;
using Services.Admin;
using Services.MissingDlls;
using Services.Utils;
using Services.Persistence;
using Services.Footprints;
using Services.Rescue;

namespace FennoLin.ViewModels.NewUi.Live
{
    public partial class NewUiController : BindableBase
    {
        /// <summary>
        /// Order matters here: the tally must exist before the rights pass below writes skipped
        /// rows, and _adminSkippedNotes must be filled before FixExtras copies it into _fixNotes.
        /// </summary>
        void Clean()
        {
            // Without both a scan and its results screen there is nothing to apply, so nothing is
            // reset or recorded.
            if (_scan == null || _results == null) return;
            Services.Utils.UsageStats.CleanClicked();
            FileWalk.ResetTimeouts();
            // what is ticked on the results screen (only what is not Pro gets applied)
            var on = new HashSet<string>(
                _results.Categories.Where(r => r.IsChecked && !r.IsPro).Select(r => (string)r.Data));
            // categories that were NOT chosen must not be touched: drop the ShouldFix flag of their old-scan items
            foreach (var key in new[] { "junk", "cookies", "registry", "software", "spyware" })
            {
                // The spyware row is chosen by the "spyware" key only in Pro; otherwise the
                // "quickcheck" row decides it. For example, a non-Pro run with on = {"quickcheck"}
                // counts spyware as chosen and keeps its old-scan ShouldFix flags.
                bool chosen = key == "spyware" ? IsPro ? on.Contains("spyware") : on.Contains("quickcheck")
                              : on.Contains(key);
                if (chosen) continue;
                foreach (var it in OldItems(key)) it.ShouldFix = false;
            }
            // Every _tally call below uses ?., so when no tally exists the outcomes are silently
            // not recorded.
            BeginTally(on);
            // _cleanDone is filled from the background task in FixExtras, so every access takes
            // its lock.
            lock (_cleanDone) _cleanDone.Clear();
            _cleanActive = null;

            // Without administrator rights and without the service, leave the admin-only fixes for a later run.
            _adminSkippedNotes.Clear();
            // The rights pass runs only when the process is not elevated; elevated runs keep every
            // ticked key in on.
            if (!IsAdminNow())
            {
                var serviceUp = SpywareViaService.ServiceUp();
                // When the service is up, no whole category is held back; only the spyware traces
                // that SpywareTraceNeedsAdmin still flags for the service are set aside.
                var fixCats = serviceUp ? new string[0] : AdminOnlyFixes;
                // A category is pending when its key is ticked, or, for the optional drivers key,
                // when "drivers" is ticked, and it has at least one checked item. For example,
                // service down, drivers ticked, one optional driver checked: the optional drivers
                // key is pending.
                var pendingFixes = fixCats.Where(k => (on.Contains(k) || (k == NewUiController.OptionalDriversCat.Key && on.Contains("drivers"))) && Extra(k).Any(x => x.Checked)).ToList();
                var pendingSpy = on.Contains("spyware") ? Extra("spyware").Where(x => x.Checked && SpywareTraceNeedsAdmin(x.Data, serviceUp)).ToList()
                    : new List<ExtraItem>();            // spyware traces that need administrator rights
                // With nothing held back, no log line, skipped rows or note are written.
                if (pendingFixes.Count > 0 || pendingSpy.Count > 0)
                {
                    AdminLog("[Admin] Clean without administrator rights: left for later: " + string.Join(", ", pendingFixes)
                        + (pendingSpy.Count > 0 ? " + " + pendingSpy.Count + " spyware traces in Windows settings" : ""));
                    // Pending keys are shown by their results-row name, falling back to the key
                    // when no row matches; spyware trace names are appended below.
                    var notFixed = pendingFixes.Select(k => _results.Categories.FirstOrDefault(r => (string)r.Data == k)?.Name ?? k).Distinct().ToList();
                    foreach (var k in pendingFixes)
                    {
                        // Monitoring items get no skipped row; the key is still removed from on,
                        // so FixExtras never tries them.
                        foreach (var x in Extra(k)) if (x.Checked && !x.Monitoring) _tally?.Skipped(k, x.Name, 1, CleanSkipReason.RightsNeeded, null, x.Detail);
                        // Removing from on is allowed inside this loop because the loop runs over
                        // pendingFixes, not over on.
                        on.Remove(k);
                    }
                    foreach (var x in pendingSpy)
                    {
                        // FixExtras only takes checked items, so unchecking the trace keeps the
                        // spyware pass from trying it.
                        x.Checked = false;
                        notFixed.Add(x.Name);
                        if (!x.Monitoring) _tally?.Skipped("spyware", x.Name, 1, CleanSkipReason.RightsNeeded, null, x.Detail);
                    }
                    if (pendingFixes.Contains(NewUiController.OptionalDriversCat.Key)) on.Remove("drivers");   // the install was the row under this key: no double tally
                    _adminSkippedNotes.Add(Loc.F("Scan.Admin.NotFixed", string.Join(", ", notFixed)));
                }
            }

            // password stealer traces that this clean removes
            _stealersRemoved = (from it in OldItems("spyware") where it.ShouldFix select it.Issue)
                .Concat(on.SelectMany(k => Extra(k)).Where(x => x.Checked && x.ThreatName != null).Select(x => x.ThreatName))
                .Where(AccountProtection.IsPasswordStealer).Distinct().ToList();
            // If the browser prompt is declined, the method returns here after the ShouldFix
            // flags, the tally and the admin notes have already been set.
            if (!BrowsersBeforeClean(out var closeBrowsers)) return;
            _cleaning = true;
            // _cleanKeys is taken before the optional drivers key is added below, so it holds only
            // the keys still ticked at this point.
            _cleanKeys = CleanKeysFor(on);
            _scanVm = null; EnsureCleaningVm();    // the progress screen that owns the cancel buttons
            Go("scanning", true, true);
            _tick?.Start();
            // Added after _cleanKeys and after the rights pass, so a drivers tick also sends
            // optional drivers through FixExtras.
            if (on.Contains("drivers")) on.Add(OptionalDriversCat.Key);   // ticked drivers also take the optional drivers
            // A separate list is handed to the background task so it does not iterate on while
            // this thread still holds it.
            var extrasOn = on.ToList();
            // ContinueWith without options runs the follow-up however the task ends, so an
            // exception in FixExtras outside its own catches still leads on to cleaning or
            // completion.
            Task.Run(() =>
                {
                    CloseBrowsersForClean(closeBrowsers);
                    FixExtras(extrasOn);
                })
                .ContinueWith(_ => Run(() =>
                {
                    // When the scan's cleaning command cannot run, the run ends here: _cleaning is
                    // cleared, the finish logic runs and the complete screen is shown.
                    if (_scan.StartCleaningCommand.CanExecute(null)) _scan.StartCleaningCommand.Execute(null);
                    else { _cleaning = false; OnCleanFinished(); Go("complete", true, true); }
                }));
        }

        /// <summary>
        /// Delegates to SpywareViaService.NeedsAdmin; Clean passes the same serviceUp value it used
        /// to choose the held-back categories.
        /// </summary>
        internal static bool SpywareTraceNeedsAdmin(object data, bool serviceUp)
            => SpywareViaService.NeedsAdmin(data, serviceUp);

        /// <summary>Fixes the ticked items of every extra category, one category after another.</summary>
        void FixExtras(List<string> on)
        {
            // One RescueCenter is shared by every category of this run and passed to each fixer
            // that takes one.
            var rescue = new RescueCenter(null);
            _fixNotes.Clear();
            _needsRestart = false;
            // The notes from the rights pass go in first, so they head the list of this run's
            // notes.
            _fixNotes.AddRange(_adminSkippedNotes);
            foreach (var key in on)
            {
                // Manual and unchecked items are never fixed here; a category with none is skipped
                // without touching _cleanActive or _cleanDone.
                var items = Extra(key).Where(x => x.Checked && !x.Manual).ToList();
                if (items.Count == 0) continue;
                // optional drivers are tracked under the drivers row
                _cleanActive = key == NewUiController.OptionalDriversCat.Key ? "drivers" : key;
                // An exception escaping a category only ends that category: it is logged and the
                // loop still marks it done and moves to the next key.
                try
                {
                    switch (key)
                    {
                        case NewUiController.MoreCleanKey:
                            // The outcome of CleanMoreClean for these items is handed to
                            // RecordMoreClean.
                            RecordMoreClean(items, CleanMoreClean(items, rescue));
                            break;
                        case NewUiController.WinCleanupKey:
                            CleanWindowsCleanup(items);
                            break;
                        case NewUiController.UnusedStartupKey:
                        case NewUiController.ExtraCopiesKey:
                            FixProgramIssues(key, items, rescue);
                            break;
                        case "dlls":   // Missing DLLs
                            // without administrator rights the service fixes them
                            if (!IsAdminNow())
                            {
                                // Each service result pairs a MissingDll with its outcome; the
                                // matching ExtraItem is found by reference equality on Data to get
                                // its display name, falling back to the DLL name.
                                foreach (var r in DllsViaService.Fix(items.Select(x => (MissingDll)x.Data)))
                                {
                                    var ex = items.FirstOrDefault(i => i.Data == r.Item1);
                                    if (r.Item2.Done)
                                        _tally?.Removed(key, ex?.Name ?? r.Item1.Dll, 1, 0, r.Item1.ProgramPath);
                                    else
                                        _tally?.Skipped(key, ex?.Name ?? r.Item1.Dll, 1, r.Item2.Reason, r.Item2.Detail, r.Item1.ProgramPath);
                                }
                                break;
                            }
                            // Elevated path: the runtime installer fixes the same DLL list
                            // locally, and every result that is not Fixed becomes a Runner skip
                            // carrying its message.
                            foreach (var r in new RuntimeInstaller().Fix(items.Select(x => (MissingDll)x.Data)))
                            {
                                var ex = items.FirstOrDefault(i => i.Data == r.Item);
                                if (r.Fixed) _tally?.Removed(key, ex?.Name ?? r.Item?.Dll, 1, 0, r.Item?.ProgramPath);
                                else _tally?.Skipped(key, ex?.Name ?? r.Item?.Dll, 1, CleanSkipReason.Runner, r.Message, r.Item?.ProgramPath);
                            }
                            break;
                        case "drivers":   // Drivers: opens the optional updates page of Windows Update
                            // Nothing is installed here: every ticked driver row is recorded as
                            // skipped with reason Test and a note that Windows Update was opened.
                            Run(() => OpenUrl("ms-settings:windowsupdate-optionalupdates"));
                            foreach (var x in items) _tally?.Skipped(key, x.Name, 1, CleanSkipReason.Test, Loc.T("Scan.Clean.OpenedWindowsUpdate"));
                            break;
                        case "driversopt":   // Optional drivers: installed only where the feature is on
                            // With the feature off, nothing at all is recorded for these items.
                            if (FeatureFlags.IsOn(OptionalDriversCat.Feature))
                            {
                                var rep = InstallOptionalDrivers(items.Select(x => (OptionalDriver)x.Data).ToList());
                                // A null report means the install could not run, so every item is
                                // recorded as skipped with RightsNeeded.
                                if (rep == null) { foreach (var x in items) _tally?.Skipped(key, x.Name, 1, CleanSkipReason.RightsNeeded, null, x.Detail); break; }
                                if (rep.RebootRequired) _needsRestart = true;
                                // Notes starting with "Restart " are dropped because the restart
                                // is carried by _needsRestart instead.
                                _fixNotes.AddRange(rep.Notes.Where(n => !n.StartsWith("Restart ")));
                                foreach (var r in rep.Results)
                                {
                                    Trace.WriteLine("[optional driver] " + r.Driver.Title + ": " + r.Outcome + (r.Error != null ? " (" + r.Error + ")" : "") + (rep.RestorePointCreated ? "" : " (no restore point)"));
                                    // Only Installed or Updated count as removed; any other
                                    // outcome is skipped with the error text, or the outcome name
                                    // when there is no error.
                                    if (r.Outcome == DriverInstallOutcome.Installed || r.Outcome == DriverInstallOutcome.Updated)
                                        _tally?.Removed(key, r.Driver?.Title, 1);                        // a driver that took = a fix that removed something
                                    else _tally?.Skipped(key, r.Driver?.Title, 1, CleanSkipReason.Runner, r.Error ?? r.Outcome.ToString());
                                }
                                // The activity log gets an entry only when at least one driver was
                                // installed.
                                if (rep.Installed > 0) ActivityLog.Add("cat:" + OptionalDriversCat.LogName, rep.Installed);
                            }
                            break;
                        case "sysopt": case "netopt":   // Optimizations: each line writes its value through OptionalTweaks
                            // The value as it was goes into a Rescue Center record first, so the
                            // change can be undone; an action line (the restore point) has none.
                            var optTx = rescue.Begin("optimizations", CatTitle(key));
                            foreach (var x in items)
                            {
                                var setting = OptionalTweaks.Find(x.Name);
                                if (setting != null) optTx.KeepRegistryValue(OptionalTweaks.Registry.FullPath(setting.Hive, setting.Path), setting.Name);
                                ((Action)x.Data)();
                                if (setting == null || OptionalTweaks.Is(x.Name)) _tally?.Removed(key, x.Detail, 1);
                                else _tally?.Skipped(key, x.Detail, 1, CleanSkipReason.RightsNeeded);
                            }
                            optTx.Commit();
                            break;
                        case "antivirus": case "holes": case "firewall":
                            // One fixer serves every item of this category; its Scope is switched
                            // per item and put back to All.
                            var fixSvc = new SecurityFixService { Rescue = rescue };
                            var viaSvc = SecurityFixViaService.Active();
                            // need and viaNote are passed by reference and carry over between
                            // items, so once a service fix asks for a restart, later items also
                            // set _needsRestart.
                            bool need = false;
                            string viaNote = null;
                            foreach (var x in items)
                            {
                                var it = (SecurityCheckItem)x.Data;
                                try
                                {
                                    // rows with nothing to press: hand the user to Windows Security and leave a note
                                    if (it.Repair == SecurityRepair.OpenSettings)
                                    {
                                        SecurityCheckService.OpenWindowsSecurity();
                                        _fixNotes.Add(Loc.F("Scan.Clean.OpenedWindowsSecurity", x.Name));
                                        _tally?.Skipped(key, x.Name, 1, CleanSkipReason.Test, Loc.T("Scan.Clean.OpenedWindowsSecurityShort"));
                                        continue;
                                    }
                                    // The fix is looked up by Id, falling back to Name when Id is
                                    // null.
                                    var fixKey = it.Id ?? it.Name;
                                    // With the service active, only firewall rows and fixes with a
                                    // machine part go through it; the rest fall through to the
                                    // local fix further down.
                                    if (viaSvc)
                                    {
                                        // machine part of the fix through the service; the user part still runs here
                                        if (it.Repair == SecurityRepair.EnableFirewall || SecurityFixService.HasMachinePart(fixKey))
                                        {
                                            // The service answer has three states: null means
                                            // nothing fixable under that key, false means the fix
                                            // failed and viaNote says why, true means done.
                                            var serviceFixed = SecurityFixViaService.Fix(it, ref need, ref viaNote);
                                            if (serviceFixed == null)   // nothing fixable under that key in the service: stays for admin
                                            {
                                                _tally?.Skipped(key, x.Name, 1, CleanSkipReason.RightsNeeded, null, x.Detail);
                                                continue;
                                            }
                                            if (serviceFixed.Value == false)   // refused / timed out / crashed: say why
                                            {
                                                Log($"fix {x.Name} via service: {viaNote}");
                                                _tally?.Skipped(key, x.Name, 1, CleanSkipReason.Runner);
                                                continue;
                                            }
                                            if (need) _needsRestart = true;
                                            if (SecurityFixService.HasUserPart(fixKey))
                                            {
                                                // After the service did the machine part, only the
                                                // user part runs here; Scope is put back to All so
                                                // the next item gets the full fix.
                                                fixSvc.Scope = SecurityFixService.FixScope.UserOnly;
                                                var userFix = fixSvc.Fix(it);
                                                fixSvc.Scope = SecurityFixService.FixScope.All;
                                                if (userFix == null || !userFix.Fixed)
                                                {
                                                    _tally?.Skipped(key, x.Name, 1, CleanSkipReason.Runner, userFix?.Message);
                                                    continue;
                                                }
                                            }
                                            // An item counts as removed only when the service
                                            // part, and the user part where there is one, both
                                            // succeeded.
                                            _tally?.Removed(key, x.Name, 1);
                                            continue;
                                        }
                                    }
                                    else if (it.Repair == SecurityRepair.EnableFirewall)
                                    {
                                        // turn the firewall profile back on
                                        if (SecurityCheckService.EnableFirewallProfile(it.FirewallProfile))
                                            _tally?.Removed(key, x.Name, 1);
                                        else { _fixNotes.Add(Loc.F("Scan.Clean.CouldntTurnOn", x.Name)); _tally?.Skipped(key, x.Name, 1, CleanSkipReason.Runner); }
                                        continue;
                                    }
                                    // Local full fix: used without the service, and with it for
                                    // keys that have no machine part.
                                    var rep = fixSvc.Fix(it);
                                    if (rep != null && rep.NeedsRestart) _needsRestart = true;
                                    // A note is added only when the fix failed and gave a
                                    // non-empty message; a null report falls to the skipped branch
                                    // without a message.
                                    if (rep != null && !rep.Fixed && !string.IsNullOrEmpty(rep.Message)) _fixNotes.Add(Loc.F("Scan.Clean.Note", x.Name, rep.Message));
                                    if (rep != null && rep.Fixed) _tally?.Removed(key, x.Name, 1);
                                    else _tally?.Skipped(key, x.Name, 1, CleanSkipReason.Runner, rep?.Message);
                                }
                                catch (Exception ex) { fixSvc.Scope = SecurityFixService.FixScope.All; Log($"fix {x.Name}", ex); _fixNotes.Add(Loc.F("Scan.Clean.CouldntFix", x.Name)); _tally?.Skipped(key, x.Name, 1, CleanSkipReason.Runner); }
                            }
                            break;
                        case "quickcheck":   // Quick check findings
                            // CleanChecked returns one outcome per finding, holding the finding
                            // and its result.
                            foreach (var o in new QuickCheckService().CleanChecked(items.Select(x => (QuickFinding)x.Data), rescue))
                            {
                                var cname = o.Finding.Name;
                                // The location shown is the finding's Path, or its Detail when
                                // Path is null.
                                if (o.Result.Done) _tally?.Removed(key, cname, 1, 0, o.Finding.Path ?? o.Finding.Detail);
                                else _tally?.Skipped(key, cname, 1, o.Result.Reason, o.Result.Detail, o.Finding.Path ?? o.Finding.Detail);
                                if (o.Result.Note != null) _fixNotes.Add(o.Result.Note);
                            }
                            break;
                        case "spyware":   // Adware & Spyware: every checked item goes out with its detail string
                            foreach (var x in items)
                            {
                                var det = x.Detail;
                                try
                                {
                                    // Each item is sent to a fixer by the runtime type of its
                                    // Data; an unknown type is recorded as not a fix item.
                                    if (x.Data is PersistenceItem p)   // autostart keys / tasks / services
                                    {
                                        // without administrator rights the service removes what it can
                                        var servicePersistenceFix = PersistenceViaService.ServiceCanRemove(p) && !IsAdminNow()
                                            ? PersistenceViaService.Remove(p) ?? FixResult.Not(CleanSkipReason.RightsNeeded)
                                            : null;
                                        var pFix = servicePersistenceFix ?? new PersistenceScanner().RemoveChecked(p, rescue);
                                        if (pFix.Done) _tally?.Removed(key, x.Name, 1, 0, det);
                                        else _tally?.Skipped(key, x.Name, 1, pFix.Reason, pFix.Detail, det);
                                    }
                                    else if (x.Data is NetFinding n)   // network settings
                                    {
                                        // Same rule as for autostart entries: the service fixes
                                        // the network setting when it can and rights are missing,
                                        // otherwise the local check does it.
                                        var serviceNetworkFix = SpywareViaService.ServiceCanFix(n) && !IsAdminNow()
                                            ? SpywareViaService.Fix(n) ?? FixResult.Not(CleanSkipReason.RightsNeeded)
                                            : null;
                                        var nFix = serviceNetworkFix ?? new NetworkSettingsCheck().FixChecked(n, rescue);
                                        if (nFix.Done) _tally?.Removed(key, x.Name, 1, 0, det);
                                        else _tally?.Skipped(key, x.Name, 1, nFix.Reason, nFix.Detail, det);
                                    }
                                    else if (x.Data is HijackFinding h)   // browser hijack values
                                    {
                                        var hf = new BrowserHijackService().Fix(h, rescue);
                                        if (hf.Done) _tally?.Removed(key, x.Name, 1, 0, det);
                                        else _tally?.Skipped(key, x.Name, 1, hf.Reason, hf.Detail, det);
                                        if (hf.Note != null) _fixNotes.Add(hf.Note);
                                    }
                                    else if (x.Data is FootprintDetection f)   // traces left by removed software
                                    {
                                        var fr = new FootprintRemover().Remove(f, rescue);
                                        // When some traces were kept, a note names how many and
                                        // quotes the first two reasons; the row still counts as
                                        // removed if Done is set.
                                        if (fr.Skipped > 0) _fixNotes.Add(Loc.P("Scan.Clean.TracesKept", fr.Skipped, x.Name, string.Join("; ", fr.Notes.Take(2))));
                                        if (fr.Done) _tally?.Removed(key, x.Name, 1, 0, det);
                                        else _tally?.Skipped(key, x.Name, 1, CleanSkipReason.Runner, string.Join("; ", fr.Notes.Take(2)), det);
                                    }
                                    else { _tally?.Skipped(key, x.Name, 1, CleanSkipReason.NotAFixItem, null, det); }
                                }
                                catch (Exception ex) { Log($"fix {x.Name}", ex); _tally?.Skipped(key, x.Name, 1, CleanSkipReason.Runner, ex.Message, det); }
                            }
                            break;
                    }
                }
                catch (Exception ex) { Log("[clean] " + key, ex); }
                // Old categories are not marked here, and quickcheck is marked only in Pro;
                // _cleanActive is used so optional drivers mark the drivers row.
                if (!IsOldCategory(_cleanActive) && (key != "quickcheck" || IsPro))
                    lock (_cleanDone) _cleanDone.Add(_cleanActive);
                _cleanActive = null;
            }
        }

        /// <summary>
        /// May be reached from the cleaning command's end or from Clean's fallback; _cleanLogged
        /// makes only the first call do anything.
        /// </summary>
        void OnCleanFinished()
        {
            if (_cleanLogged) return;   // finish a clean once
            _cleanLogged = true;
            // The tally is closed before the run is recorded and before LogTally reads it.
            FinishTally();
            RecordScanRun(true);
            // after a clean, update the ticked Software Updater rows when the software row is ticked
            try
            {
                var swTicked = SoftwareTickedRows();
                // Updates start only with a software updater, a results screen and the software
                // row ticked, and at least one ticked updater row.
                if (swTicked.Count > 0 && _swupd != null && _results != null
                    && _results.Categories.Any(r => (string)r.Data == "software" && r.IsChecked))
                {
                    StartUpdates(_swupd, swTicked);
                    // This note is added after FixExtras has filled _fixNotes, so it comes last.
                    _fixNotes.Add(Loc.P("Scan.Complete.UpdatingPrograms", swTicked.Count));
                }
            }
            catch (Exception ex) { Log("[swupd] after clean", ex); }
            // Kept in its own try so a failed update start cannot stop the activity feed from
            // being written.
            try { LogTally(); }   // activity feed: what this run did (removed vs kept vs could-not-fix)
            catch (Exception ex) { Log("[tally] activity", ex); }
        }
    }
}
