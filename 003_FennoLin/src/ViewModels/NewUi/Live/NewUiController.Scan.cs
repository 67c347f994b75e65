/*
 * Ties the engine's scan view model to the new screens: it starts scans, tracks their progress,
 * shows the results and hands the findings the user picked to the fixers. StartScan claims a
 * ticket from the scan guard, resets the per-scan state, runs the extras checks on a background
 * task and starts the engine once the engine accepts a start command. Engine property changes come
 * back through ScanChanged to StageChanged. StageChanged switches to the cleaning screen, takes
 * over scans it didn't start, or calls MaybeShowResults. Results appear only while the ticket is
 * current, the engine has finished and the extras task is done; a silent scan runs its done
 * callback instead. Program issues findings become checkbox rows and are fixed through
 * ProgramIssueCleaner, and each outcome is recorded in the tally.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Mvvm;
using Services;
using Services.BackgroundApps;
using Services.DriversUpdater;
using Services.Localization;
using Services.Reporsitories;
using Services.Rescue;
using Services.ScanCategories;
using Services.TrustRating;
using Services.Usage;
using Services.Utils;
using FennoLin.ViewModels.NewUi.Screens;

namespace FennoLin.ViewModels.NewUi.Live
{
  /// <summary>
  /// Drives the screens off the real engine ScanRepairViewModel: runs a live scan (showing progress), then builds
  /// the results screen from the actual findings lists.
  /// </summary>
  public partial class NewUiController : BindableBase
  {
    #region Program issues

    /// <summary>Programs running several copies at once, as Program issues findings.</summary>
    List<ExtraItem> FindExtraCopies()
    {
      var trust = new BackgroundAppsService();
      // ListMeasured runs inside TrustRatingService.CachedOnly, and its result is the only input
      // that ExtraCopiesRules.Find groups into findings.
      var measured = TrustRatingService.CachedOnly(() => trust.ListMeasured(false));
      var ignored = IgnoredPrograms.Names();
      // Names on the ignored list are dropped after grouping. Size stays null when no memory was
      // measured; from 1024 MB it is shown in GB with one decimal. For example, 1536 MB shows as
      // 1.5 GB and 300 MB stays in MB.
      return ExtraCopiesRules.Find(measured, p => TrustRatingService.GetTrustRating(p)?.Publisher)
        .Where(a => !IgnoredPrograms.MatchesName(ignored, a.Name))
        .Select(a => new ExtraItem {
          Name = a.Name, Detail = ExtraCopiesRules.Detail(a), Data = a,
          Size = a.MemoryMB > 0 ? (a.MemoryMB >= 1024 ? Loc.F("Common.Units.GB", (a.MemoryMB / 1024.0).ToString("0.0", Loc.Culture)) : Loc.F("Common.Units.MB", a.MemoryMB.ToString(Loc.Culture))) : null })
        .ToList();
    }

    // Program issues findings as plain lines: a count line per category, then one line per finding.
    public List<string> TestProgramCategories()
    {
      var lines = new List<string>();
      var usage = LastUsedSources.Load();
      // A log with no first day prints "none" rather than failing on the null date.
      lines.Add("usage log watched days: " + usage.Log.WatchedDays + " (first " + (usage.Log.FirstDay?.ToString("yyyy-MM-dd") ?? "none") + ")");
      var startup = FindUnusedStartup();
      lines.Add("Startup programs you don't use: " + startup.Count);
      // The cast requires every row from FindUnusedStartup to carry an UnusedStartupFinding in
      // Data; any other type throws an InvalidCastException.
      lines.AddRange(startup.Select(x => "  " + x.Name + " | " + x.Detail + " | " + ((UnusedStartupFinding)x.Data).Item.ExePath));
      var copies = FindExtraCopies();
      lines.Add("Programs running extra copies: " + copies.Count);
      // Size can be null when no memory was measured, and the concatenation then leaves that field
      // empty.
      lines.AddRange(copies.Select(x => "  " + x.Name + " | " + x.Detail + " | " + ((BackgroundApp)x.Data).ExePath + " | " + x.Size));
      return lines;
    }

    /// <summary>Screen behind a Program issues tile: one line per finding, each with a checkbox.</summary>
    object BuildProgramIssues(string key)
    {
      // An unknown key, or no hooked engine, falls back to the results screen instead of building
      // an empty issues screen.
      if (!IsProgramCategory(key) || _scan == null) return BuildResults();
      var items = Extra(key);
      var startup = key == UnusedStartupKey;
      // Cats.First throws unless the key is in Cats, which IsProgramCategory has already required
      // above.
      var vm = new ProgramIssuesViewModel {
        Title = Cats.First(c => c.Key == key).Name,
        Count = items.Count == 0 ? Loc.T("Scan.Detail.NothingFound") : Loc.P("Scan.Programs.Count", items.Count),
        StatusHeader = Loc.T(startup ? "Scan.Programs.Header.LastUsed" : "Scan.Programs.Header.Copies"),
        Description = Loc.T(startup ? "Scan.Programs.Startup.Description" : "Scan.Programs.Copies.Description2"),
        Note = Loc.T(startup ? "Scan.Programs.Startup.Note" : "Scan.Programs.Copies.Note"),
      };
      foreach (var x in items)
      {
        // The checkbox starts from the finding's own Checked flag, so choices made earlier survive
        // leaving and reopening this screen.
        var row = new ProgramIssueRow { Data = x, Name = x.Name, IsChecked = x.Checked, Evidence = x.Detail };
        if (startup)
        {
          var f = (UnusedStartupFinding)x.Data;
          row.Detail = Loc.F("Scan.Programs.Startup.Detail",
            string.IsNullOrEmpty(f.Item.Publisher) ? Loc.T("Scan.Programs.Startup.UnknownPublisher") : f.Item.Publisher, f.Item.ExePath);
          row.Status = f.LastUsed.Label;
          row.Action = Loc.T("Scan.Programs.Startup.Action");
        }
        else
        {
          var a = (BackgroundApp)x.Data;
          var extra = ExtraCopiesRules.Extra(a);
          row.Detail = a.ExePath;
          // Whether a size was found decides the wording: one status shows the copy count together
          // with the memory, the other shows the count alone.
          row.Status = x.Size != null ? Loc.P("Scan.Programs.Copies.StatusSize", a.Instances, x.Size) : Loc.P("Scan.Programs.Copies.Status", a.Instances);
          // The action text is pluralised on the count from ExtraCopiesRules.Extra, not on the
          // total number of instances.
          row.Action = Loc.P("Scan.Programs.Copies.Action2", extra);
        }
        // Every row writes back to its finding and recomputes the selection summary across all
        // categories, so the results screen stays correct after the user returns to it.
        row.PropertyChanged += (s, e) => {
          if (e.PropertyName != "IsChecked") return;
          x.Checked = row.IsChecked;   // keep the findings list in step with the screen
          if (_results != null) { UpdateSelected(_results); vm.SelectedSummary = _results.SelectedSummary; }
        };
        vm.Rows.Add(row);
      }
      // With no results object the summary stays null until a checkbox change can fill it in.
      vm.SelectedSummary = _results?.SelectedSummary;
      vm.BackCommand = new DelegateCommand(() => Go("results", false));
      vm.CleanCommand = new DelegateCommand(Clean);
      // Each row is unchecked through IsChecked, so any change notification a row raises reaches
      // the handler above and updates the findings too.
      vm.UncheckAllCommand = new DelegateCommand(() => { foreach (var r in vm.Rows) r.IsChecked = false; });
      return vm;
    }

    /// <summary>The fix: stop a program starting with Windows, or close the extra copies of one running program.</summary>
    void FixProgramIssues(string key, List<ExtraItem> items, RescueCenter rc)
    {
      ProgramIssueCleaner.Outcome out_;
      // Only the unused startup key disables startup entries; every other program category is
      // treated as extra copies.
      if (key == UnusedStartupKey)
      {
        var svc = Get<Services.Interfaces.IStartupOptimizerWindowsService>();
        // When no startup service is resolved, DisableAtStartup is null. Otherwise each item is
        // disabled in turn by blocking on the async call, with Data cast to a StartupItem.
        out_ = new ProgramIssueCleaner { Rescue = rc, DisableAtStartup = svc == null ? null : (Action<StartupCandidate>)(c => svc.DisableItemAsync((Services.Models.StartupItem)c.Data).Wait()) }
          .TurnOffAtStartup(items.Select(x => ((UnusedStartupFinding)x.Data).Item));
      }
      else
      {
        var bg = new BackgroundAppsService();
        // Extra copies are matched by exe path against a fresh measured list, which the cleaner
        // takes through ListApps.
        out_ = new ProgramIssueCleaner { ListApps = () => bg.ListMeasured(false), CloseExtras = bg.CloseExtras }
          .CloseExtraCopies(items.Select(x => ((BackgroundApp)x.Data).ExePath));
      }
      // Problems are only logged; the tally records fixed, not-fixed and gone items below.
      foreach (var f in out_.Problems) Log("[clean] " + f);
      // Each fixed entry carries its own count in Value, while not-fixed and gone entries below
      // are always counted as 1.
      foreach (var f in out_.Fixed) _tally?.Removed(key, f.Key, f.Value);
      // For extra copies the reason is always the same "left running" text. For startup items it
      // is the message the cleaner returned in Value, recorded as blocked by Windows.
      foreach (var f in out_.NotFixed)
        if (key == ExtraCopiesKey) _tally?.Skipped(key, f.Key, 1, CleanSkipReason.AppNotFixed, Loc.T("Scan.Complete.Why.LeftRunning"));
        else _tally?.Skipped(key, f.Key, 1, CleanSkipReason.WindowsBlocked, f.Value);
      // Items that had disappeared before the fix are counted as handled; none of these calls run
      // while _tally is null.
      foreach (var f in out_.Gone) _tally?.Skipped(key, f, 1, CleanSkipReason.Handled);
    }

    #endregion

    #region Live scan (real engine)

    // fixed-roster extras scan: key -> category name -> rows
    static ConcurrentDictionary<string, List<ExtraItem>> NewExtras() =>
      new ConcurrentDictionary<string, List<ExtraItem>>();

    /// <summary>Display name of an extras category.</summary>
    public static string CatName(string key) => Cats.FirstOrDefault(c => c.Key == key)?.Name ?? key;
    /// <summary>Thorough description of an extras category, shown in the left panel while choosing.</summary>
    public static string CatDescription(string key) => Cats.FirstOrDefault(c => c.Key == key)?.Description ?? "";

    /// <summary>The Windows Update optional driver rows when they are to be shown; otherwise an empty list.</summary>
    List<ExtraItem> WindowsUpdateDrivers()
    {
      // Returns the rows only when ResultRows.ShowWindowsUpdateDrivers agrees. It is given whether
      // the feature flag is off, whether the category was actually checked (not a NotCheckedList)
      // and how many rows it found.
      var all = Extra(OptionalDriversCat.Key);
      return ResultRows.ShowWindowsUpdateDrivers(!FeatureFlags.IsOn(OptionalDriversCat.Feature), !(all is NotCheckedList), all.Count) ? all : new List<ExtraItem>();
    }

    /// <summary>
    /// Quick check is hidden for Pro users, extra copies is hidden while its feature flag is off,
    /// and a manual selection narrows the list to its own keys.
    /// </summary>
    IEnumerable<Cat> VisibleCats() =>
      Cats.Where(c => !((c.Key == "quickcheck" && IsPro) || (c.Key == ExtraCopiesKey && !FeatureFlags.IsOn(c.Feature)))
                      && (_manualSel == null || _manualSel.Contains(c.Key)));

    void HookScan()
    {
      // If the shell's view model is not a ScanRepairViewModel, nothing is hooked, and every later
      // path returns early on a null _scan.
      _scan = _shell?.ScanRepairVM as ScanRepairViewModel;
      if (_scan == null) return;
      _scan.PropertyChanged += ScanChanged;
      // This handler sets the flag for any completed scan, whatever the current ticket.
      ScanRecord.ScanCompleted += _ => _engineCompleted = true;
      // installs the checked Windows Update drivers after an automatic clean
      _scan.DriversAfterAutoClean = () => Task.Run(() => {
        // The setting and the flag are read again when the callback runs, not when the scan ran.
        if (!Services.DriversUpdater.DriverUpdatesSetting.AlwaysInclude || !FeatureFlags.IsOn(OptionalDriversCat.Feature))
          return 0;   // setting off, or the feature turned off since the scan
        // Only drivers the user left checked are installed; an empty list returns 0 without
        // calling the installer.
        var list = WindowsUpdateDrivers().Where(x => x.Checked).Select(x => (OptionalDriver)x.Data).ToList();
        if (list.Count == 0) return 0;
        var report = InstallOptionalDrivers(list);
        // A null report means nothing could be installed, and 0 is returned so the caller counts
        // no drivers.
        if (report == null) { Log("[drivers] scheduled scan: " + list.Count + " driver update(s) left: no administrator rights and no DraleRel service"); return 0; }
        Log("[drivers] scheduled scan: " + list.Count + " driver update(s), installed " + report.Installed + (report.RestorePointCreated ? "" : " (no restore point: nothing installed)"));
        if (report.Installed > 0) ActivityLog.Add("cat:" + OptionalDriversCat.LogName, report.Installed);
        return (int)report.Installed;
      });
      // This timer drives UpdateProgress every 400 ms while a scan or clean is shown; StartScan,
      // StageChanged, CancelScan and MaybeShowResults start and stop it.
      _tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
      _tick.Tick += (s, e) => UpdateProgress();
    }
    #endregion

    #region Navigation / commands

    /// <summary>
    /// Step 4 is the cleaning phase, and it stays on the scanning screen until fixing completes.
    /// </summary>
    string ScanScreenNow()
    {
      if (_scan == null) return "home";
      if (_cleaning || _scan.Step == 4) return _scan.IsFixingCompleted ? "complete" : "scanning";
      if (_scan.IsScanningInProgress) return "scanning";
      if (_resultsShown) return "results";
      return "home";
    }

    void StartScanFromHome()
    {
      // In manual mode the user first picks categories, and that screen is expected to call
      // StartScan with a selection.
      if (Frame.IsManualMode) Go("manual", push: true);
      else StartScan(null);
    }

    /// <summary>True while the scan this controller expects is still the current one. Handlers and
    /// continuations check this first.</summary>
    bool ScanIsCurrent => _scanGuard.IsCurrent(_scanTicket);

    /// <summary>Starts a scan. selection = null -> Automatic; otherwise a HashSet of category keys -> Manual scan.</summary>
    public void StartScan(HashSet<string> selection) { StartScan(selection, false, null); }

    public void StartScan(HashSet<string> selection, bool silent, Action done) { StartScan(selection, silent, done, null); }

    /// <summary>Runs a scan. silent: keep the work screen out of the way while it runs, and show the outcome through the system tray when it is done rather than returning to this screen. done: extra work to run once it finishes, for instance checking for a newer version.</summary>
    public void StartScan(HashSet<string> selection, bool silent, Action done, bool? aiMode)
    {
      if (_scan == null) return;
      // A foreground request adopts the running silent scan; its done callback is dropped, so the
      // tray is never told about it.
      if (!silent && _silent && _scan.IsScanningInProgress && ScanIsCurrent) { _silent = false; _silentDone = null; Go("scanning", clearBack: true); return; }   // a scan is already running in the background, so sit on its screen rather than starting a second one
      // With scanning switched off the user lands on home with a notice, and no ticket is claimed.
      if (!FeatureFlags.IsOn("scan")) { Go("home", push: true); Current.Notice = SafeModeOffText("scan") ?? Loc.F("Scan.Flow.FeatureOff", FeatureFlags.NameOf("scan")); return; }
      // claim this scan before its work starts, so anything left over from the previous one stops writing results and step marks for this new scan now
      var ticket = _scanTicket = _scanGuard.Begin();
      _silent = silent;
      _silentDone = done;
      // A silent scan keeps a background run's low priority and supervision.
      if (!silent) BackgroundWork.ReleaseToForeground();
      _manualSel = selection;   // null -> automatic; non-null -> manual (just these)
      _finalCounts.Clear();
      _resultsShown = _cleaning = _cleanLogged = false;
      _results = null;
      _stealersRemoved.Clear();
      _engineCompleted = false;
      _scanType = ScanTypeFor(selection, silent);
      _run = null;
      _noteCounted = false;
      UsageScanStarted();
      FileWalk.ResetTimeouts();   // each scan reports only the directories it timed out on
      FileWalk.SetCurrent(null);
      _timingCat = null;
      _shownDone.Clear();
      ScanPlan.Begin(ScanPlan.Load());
      _progress = ScanProgress.LoadLast(ScanTiming.StepsCsv);
      ScanTiming.Mark("---- scan started");
      // Free runs only log which Pro-only categories are skipped; the skipping itself happens
      // elsewhere.
      if (!IsPro)
      {
        var skipped = Cats.Where(c => c.ProOnly).Select(c => c.Key).ToList();
        Log("[scan] Free: Pro-only steps not run: " + String.Join(", ", skipped));
        ScanTiming.Mark("Free: Pro-only steps not run: " + String.Join(", ", skipped));
      }

      // A null aiMode follows the selection. For example, a null selection gives "AI" and a manual
      // selection gives "Manual".
      var ai = aiMode ?? (selection == null);
      ScanWatchdog.BeginScan((ai ? "AI" : "Manual") + (silent ? "/silent" : "/foreground")); _engineStarted = false;
      _notCheckedReported.Clear();
      _scanVm = NewScanningVm();
      _extras = NewExtras();
      _driversStillChecking = false;
      _at99 = null;

      // The ticket is captured here, so the continuation shows results only if this same scan is
      // still current when the extras finish.
      _extrasTask = Task.Run(() => RunExtras(ticket));
      _extrasTask.ContinueWith(_ => Run(delegate { if (_scanGuard.IsCurrent(ticket)) MaybeShowResults(); }));

      // _manualSel and the scanning view model are set above, before this screen is shown, because
      // NewScanningVm reads VisibleCats.
      if (!silent) Go("scanning", clearBack: true);   // silent: keep the work screen out of the way, it never left the one the user is on
      _tick?.Start();
      // the engine may still be stopping the previous scan: wait for it, for up to 30 s
      _scan.NextScanAiMode = ai;
      // The deadline is an absolute time, so the retries below do not move it further out.
      StartEngineWhenReady(ticket, DateTime.UtcNow.AddSeconds(30));
    }

    /// <summary>Waits (capped) for the previous scan to finish rather than dropping a new one.</summary>
    void StartEngineWhenReady(TaskGuard.Ticket ticket, DateTime until)
    {
      if (!_scanGuard.IsCurrent(ticket)) return;   // superseded while we waited
      // The engine refuses the start command while it is still busy with the previous scan; that
      // refusal is what causes the waiting.
      if (_scan.StartScanningCommand.CanExecute(null))
      {
        _unwindingCancelledScan = false;   // this scan owns the engine now, whatever the one it stopped was doing
        _engineCompleted = false;
        _engineStarted = true;
        _scan.StartScanningCommand.Execute(null);   // the real scan on the current machine
        return;
      }
      if (DateTime.UtcNow > until)
      {
        Log("[scan] the previous scan didn't stop in time", new TimeoutException());
        // Cancelling the guard makes the extras continuation for this ticket drop its result.
        _scanGuard.Cancel();
        _tick?.Stop(); _scanVm = null; _extras = NewExtras(); ScanWatchdog.EndScan();
        Telemetry.Event("scan_engine_busy", "A new scan couldn't start: the previous scan was still stopping after 30 s", category: "engine");
        if (!_silent) { Go("home", clearBack: true); if (Current != null) Current.Notice = Loc.T("Scan.Flow.PreviousScanStopping"); }   // a silent scan never owns the screen, so leaving the one it was showing would be worse than this
        var done = _silentDone;   // a background check must still get its verdict, even when this scan never started
        _silent = false;
        _silentDone = null;
        // Exceptions from the callback are swallowed, so the timeout path always finishes.
        try { if (done != null) done(); } catch (Exception) { }
        return;
      }
      // Each retry creates a one-shot 200 ms timer, so 30 s allows about 150 attempts.
      var dt = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
      dt.Tick += (s, e) => { dt.Stop(); StartEngineWhenReady(ticket, until); };
      dt.Start();
    }

    /// <summary>Stops the current scan and goes back to the home screen.</summary>
    public void CancelScan()
    {
      _scanGuard.Cancel();   // a stale result or progress mark for the scan just stopped is dropped from here
      // The flag is set only when the engine was mid-scan, because only then will it still send
      // teardown changes.
      _unwindingCancelledScan = _scan != null && _scan.IsScanningInProgress;   // the engine will still run its cancel frames; its own StageChanged must not treat that as current
      // Exceptions from the engine's cancel are swallowed, so the controller state below is always
      // reset.
      try { _scan?.CancelScanningCommand.Execute(null); } catch (Exception) { }
      _tick?.Stop();
      _silent = false;
      _silentDone = null;
      _resultsShown = false;
      _results = null;
      _scanVm = null;   // stop updating the scanning screen it is leaving
      _extras = NewExtras();   // a slow category check finishing after this mustn't bring its result back
      ScanWatchdog.EndScan();
      ActivityLog.Add("scan-cancelled", 1);
      ScanTiming.Mark("---- scan cancelled");
      Go("home", clearBack: true);
    }

    ScanningViewModel NewScanningVm()
    {
      // Rows are fixed when this view model is created, so a category that becomes visible later
      // does not appear until the next scan.
      return new ScanningViewModel { CancelCommand = new DelegateCommand(CancelScan),
        Categories = VisibleCats().Select(c => new ScanCategoryRow { Name = c.Name, State = "pending", IsPro = c.ProOnly && !IsPro }).ToList() };
    }
    #endregion

    #region Reactions to engine state

    void ScanChanged(object s, PropertyChangedEventArgs e)
    {
      // Only these property names matter here; all other engine changes are ignored.
      switch (e.PropertyName)
      {
        case "Step": case "IsScanningCompleted": case "IsFixingCompleted": case "IsScanningInProgress":
          Run(StageChanged); break;
        case "SoftwareUpdateScan":
          Run(HookAppUpdateProgress); break;
      }
    }

    void StageChanged()
    {
      if (_scan == null) return;
      // The flag clears once the engine stops or completes, but that same change is still skipped.
      if (_unwindingCancelledScan) { if (!_scan.IsScanningInProgress || _scan.IsScanningCompleted) _unwindingCancelledScan = false; return; }   // the cancelled scan's own teardown, not this one's
      // A completed fix counts only if this controller was cleaning or the scanning screen is
      // showing; otherwise step 4 starts the cleaning view and its progress timer.
      if (_scan.Step == 4) { if (_scan.IsFixingCompleted) { if (!_cleaning && Current?.Key != "scanning") return; _tick?.Stop(); _cleaning = false; OnCleanFinished(); Go("complete", clearBack: true); } else { _cleaning = true; EnsureCleaningVm(); if (Current?.Key != "scanning") Go("scanning", clearBack: true); _tick?.Start(); } return; }   // cleaning -> the real fix screen
      // A scan the engine started without one of our StartScan calls: take it over as an automatic scan.
      if (!ScanIsCurrent && _scan.IsScanningInProgress && !_scan.IsScanningCompleted && (Current?.Key == "home" || Current?.Key == "manual"))
      {
        // A new ticket makes any older extras continuation drop its result, just as in StartScan.
        var ticket = _scanTicket = _scanGuard.Begin();
        _resultsShown = false; _results = null; _engineCompleted = false;
        ScanWatchdog.BeginScan("Automatic"); _engineStarted = true;
        _notCheckedReported.Clear();
        _scanType = "Automatic";
        _run = null; _manualSel = null; _finalCounts.Clear();
        _noteCounted = false;
        UsageScanStarted();
        _scanVm = NewScanningVm(); _extras = NewExtras();
        _extrasTask = Task.Run(() => RunExtras(ticket));
        _extrasTask.ContinueWith(_ => Run(delegate { if (_scanGuard.IsCurrent(ticket)) MaybeShowResults(); }));
        Go("scanning", clearBack: true);
        _tick?.Start();
        return;
      }
      if (ScanIsCurrent && _scan.IsScanningCompleted && !_cleaning) MaybeShowResults();   // the guard first: a cancelled scan's result lands and is dropped here rather than showing up late
    }

    void MaybeShowResults()
    {
      // The _resultsShown check lets both the engine-completed path and the extras continuation
      // call this method, yet the results are shown only once.
      if (_scan == null || !ScanIsCurrent || !_scan.IsScanningCompleted || _cleaning || _resultsShown) return;
      if (!_engineStarted) return;   // results only for an engine run this controller started or took over
      // The extras continuation calls this method again when the task ends, so returning here
      // loses nothing.
      if (_extrasTask != null && !_extrasTask.IsCompleted)
      {
        // 100% of the counted steps but still checking the untimed extras: don't frame that as "done" - say what's left, while keeping the bar full
        if (_scanVm != null) { _scanVm.CurrentCategory = Loc.T("Scan.Scanning.FinishingUp"); _scanVm.CurrentDetail = Loc.T("Scan.Scanning.FinishingUpDetail"); }
        return;
      }
      // _resultsShown is set before the slow history work, so a re-entrant call returns at once.
      _tick?.Stop(); _resultsShown = true;
      try { SQLiteUtils.ClearScanCopies(); } catch (Exception) { }
      var scanSeconds = ScanTiming.ScanSeconds();
      var histClock = Stopwatch.StartNew();
      RecordScanRun(false);
      UsageScanFinished();
      ScanTiming.Mark("finished: all checks done" + (scanSeconds.HasValue ? " - scan took " + Math.Round(scanSeconds.Value, 1) + " s" : "") + (_at99 != null ? ", " + Math.Round(_at99.Elapsed.TotalSeconds, 1) + " s after 99%" : "") + "; history " + Math.Round(histClock.Elapsed.TotalSeconds, 1) + " s");
      // A silent scan clears its state before calling done, so a scan started from inside done
      // starts cleanly.
      if (_silent)
      {
        // nothing is shown here: the outcome goes through the system tray
        _silent = false;
        var done = _silentDone;
        _silentDone = null;
        if (done != null) done();
        return;
      }
      AskAboutMonitoringSoftware();
      // when the user has left the work (e.g. clicked the header to peek at Home) the scan quietly finishing must not
      // yank them back to Results; they'll see it next time they return to the work.
      if (Current?.Key == "scanning") Go("results", clearBack: true);
    }

    #endregion

    /// <summary>
    /// Maps a category key to its timing key: cookies uses junk, spyware uses spywareextras, and
    /// any other key is used unchanged.
    /// </summary>
    static string TimingKeyOf(string key) => key == "cookies" ? "junk" : (key == "spyware" ? "spywareextras" : key);
  }
}
