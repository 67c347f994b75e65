/*
 * Builds and wires the tool screens for background programs, drive health, duplicate files and
 * installed programs, each as a view model whose commands close over local state. Slow work runs
 * off the calling thread through Task.Run or RunLow, and results come back to the screen through
 * Run. Screens are switched by setting Current or calling Go, and a finished scan is shown only
 * while its own progress screen is still current. The uninstaller keeps a program list, a search
 * text and a sort choice in fields so that the screen rebuilt after a removal starts where the
 * user left it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Prism.Commands;
using Services.Localization;
using Services.Usage;
using FennoLin.ViewModels.NewUi.Screens;

namespace FennoLin.ViewModels.NewUi.Live
{
    /// <summary>
    /// Drives the new UI's tool screens.
    /// </summary>
    public partial class NewUiController : Prism.Mvvm.BindableBase
    {
        /// <summary>
        /// Reads last-used evidence and autostart entries in the background, caches them, then
        /// rewrites the detail line of every listed background program. The flag set under _bgLock
        /// lets only one load run at a time, and a second call while one is running returns at
        /// once; the finally block clears the flag even when the load throws.
        /// </summary>
        private void LoadBgDetails(BgAppsViewModel vm)
        {
            lock (_bgLock)
            {
                if (_bgDetailLoading) return;
                _bgDetailLoading = true;
            }
            Task.Run(() =>
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Filled in by the two inner tasks and read only after WaitAll, purely for the
                // timing log line.
                long tSources = 0, tAuto = 0;
                try
                {
                    // The two readings are independent, so they run side by side,
                    // and the screen paints once, with all of it in hand.
                    var sourcesTask = Task.Run(() =>
                    {
                        var st = System.Diagnostics.Stopwatch.StartNew();
                        var s = LastUsedSources.Load();
                        tSources = st.ElapsedMilliseconds;
                        return s;
                    });
                    var autoTask = Task.Run(() =>
                    {
                        var st = System.Diagnostics.Stopwatch.StartNew();
                        var a = new HashSet<string>(AutostartNormalized(), StringComparer.OrdinalIgnoreCase);
                        tAuto = st.ElapsedMilliseconds;
                        return a;
                    });
                    // If either reading throws, WaitAll raises an AggregateException, the outer
                    // catch logs it, nothing is cached and no row is changed.
                    Task.WaitAll(sourcesTask, autoTask);
                    var sources = sourcesTask.Result;
                    var autostart = autoTask.Result;

                    // Both readings and the time they were taken are stored together under the
                    // same lock as the loading flag.
                    lock (_bgLock) { _bgSources = sources; _bgAutostart = autostart; _bgDetailAt = DateTime.UtcNow; }
                    try
                    {
                        // The timing line is informational, so a logger failure is swallowed
                        // rather than allowed to skip the row update below.
                        new Services.Infrastructure.LoggerNLog().Info(string.Format(
                            "[BgApps] last used {0} ms: usage log + Prefetch + UserAssist {1} ms, autostart {2} ms (side by side)",
                            sw.ElapsedMilliseconds, tSources, tAuto));
                    }
                    catch (Exception) { }
                    Run(() =>
                    {
                        // ToList takes a copy, so the loop does not walk the live collection while
                        // it is being read; rows whose Data is not a BackgroundApp keep their
                        // current detail.
                        foreach (var row in vm.Apps.ToList())
                        {
                            var a = row.Data as Services.BackgroundApps.BackgroundApp;
                            if (a != null)
                                row.Detail = BgDetail(BgStatus(a), sources.Decide(BgInputs(sources, a, autostart)));
                        }
                    });
                }
                catch (Exception ex) { Log("bgapps details", ex); }
                finally { lock (_bgLock) _bgDetailLoading = false; }
            });
        }

        /// <summary>
        /// Gathers the last-used evidence for one running program and drops evidence that predates
        /// the current run. The autostart test compares normalized paths; a path that normalizes to
        /// null is looked up as an empty string.
        /// </summary>
        private static Services.Usage.LastUsedInputs BgInputs(LastUsedSources sources, Services.BackgroundApps.BackgroundApp a, HashSet<string> autostart)
        {
            var auto = autostart.Contains(Services.Usage.LastUsedRules.NormalizePath(a.ExePath) ?? "");
            var inputs = sources.For(a.ExePath, auto, false);
            // A launch recorded *before* this run started is not evidence the program
            // ever ran in it: when we know when it started running, everything older
            // is stale evidence from a previous run and is ignored.
            if (a.RunningSince.HasValue)
            {
                // Example: RunningSince 09:00 and a Prefetch launch at 08:30 gives PrefetchLast
                // null, while a launch at 09:05 is kept.
                if (inputs.PrefetchLast.HasValue && inputs.PrefetchLast.Value < a.RunningSince.Value)
                    inputs.PrefetchLast = null;
                // UserAssist is cleared only for autostart programs; for a program not in
                // autostart an older UserAssist time is kept even when it predates RunningSince.
                if (auto && inputs.UserAssistLast.HasValue && inputs.UserAssistLast.Value < a.RunningSince.Value)
                    inputs.UserAssistLast = null;
            }
            return inputs;
        }

        /// <summary>The status line of a background program with its last use added -
        /// but not when the evidence is that we saw it running, and a program with
        /// neither a known status nor a known last use gets an empty line.</summary>
        internal static string BgDetail(string status, Services.Usage.LastUsedResult lu)
        {
            status = status ?? "";
            if (lu == null || !lu.Known || lu.Source == "running") return status;
            // Lowers only the first character, using the localization culture, so the label can
            // sit inside a sentence: "Yesterday" becomes "yesterday"; an empty label passes
            // through unchanged.
            var when = lu.Label.Length > 0 ? char.ToLower(lu.Label[0], Services.Localization.Loc.Culture) + lu.Label.Substring(1) : lu.Label;
            // With no status, the last use stands alone; otherwise both go into one formatted
            // line.
            return status.Length == 0
                ? Services.Localization.Loc.F("Tools.BgApps.LastUsed", when)
                : Services.Localization.Loc.F("Tools.BgApps.StatusLastUsed", status, when);
        }

        /// <summary>The leftover-copies line of a background program.
        /// Null when there are none.</summary>
        internal static string ExtraCopiesLine(int extra)
        {
            // Zero or a negative count gives null, so the caller can leave the line out.
            return extra > 0 ? Services.Localization.Loc.P("Tools.BgApps.LeftoverCopies", extra) : null;
        }
        /// <summary>Whether Auto-Sleep is on.</summary>
        public static bool AutoSleepOn
        {
            get { return Services.BackgroundApps.AutoSleepSetting.IsOn; }
        }
        private object BuildDiskHealth() { return BuildDiskHealth(false); }

        /// <summary>
        /// Runs twice for one visit. With fresh false it returns at once with a "checking" card and
        /// hands ThenSwap a builder that calls back with fresh true; only that second call runs the
        /// drive check and fills the cards.
        /// </summary>
        private object BuildDiskHealth(bool fresh)
        {
            var mon = new Services.DiskHealth.DiskHealthMonitor();
            var vm = new DiskHealthViewModel
            {
                BackCommand    = BackCommand,
                CheckNowCommand = new DelegateCommand(Refresh),
                // Until the saved reading is known, the card says it is reading - a
                // cold SMART poll takes seconds, and silence reads as broken
                IsChecking = !fresh,
                ScanCommand = new DelegateCommand(() => StartScan(null))
            };
            // If the saved setting cannot be read, the toggle keeps its default.
            try { vm.WarnMe = mon.WarnOn; } catch (Exception) { }
            // The setting is written on a background task and a failed write is swallowed, so the
            // toggle can differ from what is stored.
            vm.WarnChanged = on => Task.Run(() => { try { mon.WarnOn = on; } catch (Exception) { } });
            if (!fresh)
            {
                vm.LastCheckedLine = Services.Localization.Loc.T("Tuneup.DiskHealth.Checking");
                ThenSwap("diskhealth", () => BuildDiskHealth(true));
                return vm;
            }
            List<Services.DiskHealth.DiskReport> warnings;
            List<Services.DiskHealth.DiskReport> reports;
            // A failing check is logged and treated as no drives, which falls through to the
            // single "not available" card below.
            try { reports = mon.CheckNow(out warnings); }
            catch (Exception ex) { Log("diskhealth", ex); reports = new List<Services.DiskHealth.DiskReport>(); }
            // No saved check time gives the "not checked" line; otherwise the stored UTC time is
            // shown in local time.
            var saved = mon.LastCheckUtc();
            vm.LastCheckedLine = saved.HasValue
                ? Services.Localization.Loc.F("Tuneup.DiskHealth.LastChecked", LocDates.MonthDayTime(saved.Value.ToLocalTime()))
                : Services.Localization.Loc.T("Tuneup.DiskHealth.NotChecked");
            foreach (var r in reports)
            {
                vm.Disks.Add(DiskCardOf(r));
            }
            if (vm.Disks.Count == 0)
            {
                // Cannot be detected is not "no problem" - say so and show nothing to trust
                vm.Disks.Add(new DiskCard { Name = Services.Localization.Loc.T("Tools.DiskHealth.YourDrives"), Verdict = Services.Localization.Loc.T("Tools.DiskHealth.Verdict.NotAvailable"), Kind = "na", Note = Services.Localization.Loc.T("Tools.DiskHealth.CantRead") });
            }
            return vm;
        }

        /// <summary>Turns one drive's reading into the card the Health screen shows:
        /// the verdict, the line under it, and the stats.</summary>
        internal static DiskCard DiskCardOf(Services.DiskHealth.DiskReport r)
        {
            var v = r.Verdict;
            var card = new DiskCard
            {
                Data = r,
                Name = r.Name,
                Model = r.Description,
                Health = ""          // the verdict below is the health in plain words
            };
            // Verdict to card kind: Bad is "bad", Good is "good", Warning is "caution", and any
            // other verdict is "na".
            card.Kind = v == Services.DiskHealth.DiskVerdict.Bad ? "bad" : v == Services.DiskHealth.DiskVerdict.Good ? "good" : v == Services.DiskHealth.DiskVerdict.Warning ? "caution" : "na";
            card.Verdict = v == Services.DiskHealth.DiskVerdict.Bad ? Services.Localization.Loc.T("Tools.DiskHealth.Verdict.Bad") : v == Services.DiskHealth.DiskVerdict.Good ? Services.Localization.Loc.T("Tools.DiskHealth.Verdict.Good") : v == Services.DiskHealth.DiskVerdict.Warning ? Services.Localization.Loc.T("Tools.DiskHealth.Verdict.Caution") : Services.Localization.Loc.T("Tools.DiskHealth.Verdict.NotAvailable");
            // For a verdict other than Bad, Warning or Good, the report's own Line is used when
            // there is no reading or the drive is on USB; otherwise the generic cannot-read text
            // is shown.
            card.Note = v == Services.DiskHealth.DiskVerdict.Bad ? Services.Localization.Loc.T("Tools.DiskHealth.Line.Failing") : v == Services.DiskHealth.DiskVerdict.Warning ? Services.Localization.Loc.T("Tools.DiskHealth.Line.Wear") : v == Services.DiskHealth.DiskVerdict.Good ? Services.Localization.Loc.T("Tools.DiskHealth.Line.Good") : (r.Reading == null || r.Reading.IsUsb ? r.Line : Services.Localization.Loc.T("Tools.DiskHealth.CantRead"));

            var rd = r.Reading;
            // Stats appear only when there is a reading and the verdict is not Unreadable; each
            // one is added only when its value is present.
            if (rd != null && v != Services.DiskHealth.DiskVerdict.Unreadable)
            {
                if (rd.TemperatureC.HasValue) card.Stats.Add(DiskStat.Temperature(rd.TemperatureC.Value, rd.IsSsd, Services.DiskHealth.DiskHealthService.UsesCelsius()));
                // Wear is shown only for SSDs and warns from 50 percent: 49 is plain, 50 is
                // marked.
                if (rd.IsSsd && rd.WearPercent.HasValue)
                    card.Stats.Add(new DiskStat { Value = Loc.F("Tools.Format.Percent", rd.WearPercent.Value), Label = Loc.T("Tools.DiskHealth.Stat.LifeUsed"), Warn = rd.WearPercent.GetValueOrDefault() >= 50 && rd.WearPercent != null });
                if (rd.PowerOnHours != null) card.Stats.Add(new DiskStat { Value = Services.DiskHealth.DiskHealthService.FormatPowerOn(rd.PowerOnHours.Value), Label = Services.Localization.Loc.T("Tools.DiskHealth.Stat.PoweredOn") });
            }
            return card;
        }

        private object BuildDupFinder()
        {
            var vm        = new DupFinderViewModel { BackCommand = BackCommand };
            // One entry per ready fixed drive, named by its letter; C: starts ticked.
            foreach (var d in System.IO.DriveInfo.GetDrives())
            {
                // Only fixed drives that report ready are listed. The name "C:\" is trimmed to
                // "C:", and only a drive whose name starts with C is ticked at first.
                if (d.DriveType == System.IO.DriveType.Fixed && d.IsReady)
                    vm.Drives.Add(new DriveChoice { Name = d.Name.TrimEnd('\\'), IsChecked = d.Name.StartsWith("C", StringComparison.OrdinalIgnoreCase) });
            }
            // Folders added with Add folder are listed, ticked, each time the screen is built.
            foreach (var folder in _dupFolders) vm.Drives.Add(new DriveChoice { Name = folder, IsChecked = true });
            vm.AddFolderCommand = new DelegateCommand(() =>
            {
                using (var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = Services.Localization.Loc.T("Tools.Dup.ChooseFolder") })
                {
                    // A cancelled dialog adds nothing; a chosen folder is kept and the dupfinder
                    // screen is built again with it.
                    if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                    if (!_dupFolders.Contains(dlg.SelectedPath)) _dupFolders.Add(dlg.SelectedPath);
                    Go("dupfinder");
                }
            });
            vm.ScanCommand = new DelegateCommand(() =>
            {
                // With no scan service available the command does nothing.
                var svc = Get<Services.Interfaces.DuplicateFinder.IDuplicateFileScanService>();
                if (svc == null) return;
                // A two-character name such as "C:" gets its backslash back so the scan starts at
                // the drive root; folder paths are used as they are.
                var roots = vm.Drives.Where(d => d.IsChecked).Select(d => d.Name.Length == 2 ? d.Name + "\\" : d.Name).ToList();
                // tick a drive, then look.
                if (roots.Count == 0) { Tell(Services.Localization.Loc.T("Tools.Dup.ChooseDrive")); return; }
                int under, over;
                // Text that does not parse leaves the limit at 0.
                int.TryParse(vm.UnderMb, out under);
                int.TryParse(vm.OverMb, out over);
                // Files must match on both size and hash; the size limits apply only when their
                // boxes are ticked.
                var options = new Services.DuplicateFileScan.DuplicateScanOptions
                {
                    MatchSize = true, MatchHash = true,
                    IgnoreName = vm.IgnoreName, IgnoreBelow = vm.IgnoreUnder, IgnoreBelowMB = under, IgnoreAbove = vm.IgnoreOver, IgnoreAboceMB = over
                };
                var progress = new ScanningViewModel { Heading = Services.Localization.Loc.T("Tools.Dup.Finding"), CurrentCategory = Services.Localization.Loc.T("Tools.Dup.Title"), Categories = new List<ScanCategoryRow>() };
                var cts = new System.Threading.CancellationTokenSource();
                // Cancelling stops the scan token and returns to the picker at once, without
                // waiting for the scan to end.
                progress.CancelCommand = new DelegateCommand(() => { cts.Cancel(); Go("dupfinder"); });
                // At most ten draws a second, and never more than one queued at a time.
                // The matches are collected from each progress event while the scan
                // runs, and the result screen is drawn from that collection.
                var found = new Services.DuplicateFileScan.DuplicateCollector();
                Services.DuplicateFileScan.DuplicateFileScanProgessEventArgs latest = null;
                int drawQueued = 0;
                var lastDraw = System.Diagnostics.Stopwatch.StartNew();
                EventHandler<Services.DuplicateFileScan.DuplicateFileScanProgessEventArgs> onProgress = (s, e) =>
                {
                    found.Add(e.DuplicateFiles);          // drained as it walks - not held until the end
                    latest = e;
                    if (lastDraw.ElapsedMilliseconds < 100) return;
                    // Exchange returns the old flag, so when it was already 1 a draw is pending
                    // and this event only updates latest and found.
                    if (Interlocked.Exchange(ref drawQueued, 1) == 1) return;   // one draw at a time
                    lastDraw.Restart();
                    Run(() =>
                    {
                        // The flag is cleared before latest is read, so an event arriving during
                        // this draw can queue the next one, and the draw shows the newest event
                        // rather than the one that queued it.
                        Interlocked.Exchange(ref drawQueued, 0);
                        var last = latest;
                        if (last == null) return;
                        progress.Percent      = Math.Round(last.ScanProgress);
                        progress.CurrentDetail = last.FolderOrFile;        // the file being looked at
                        progress.FoundSoFar   = Services.Localization.Loc.N(found.Count);           // matches so far, counted as they come in
                    });
                };
                svc.DuplicateFileScanProgressUpdated += onProgress;
                // The progress screen takes the dupfinder key, so the later check can tell whether
                // the user has left it.
                Current = new ScreenHolder { Key = "dupfinder", Screen = progress };
                // The results are shown only if the scan wasn't cancelled and the
                // progress screen is still up.
                svc.Scan(roots, options, cts.Token).ContinueWith(_ => Run(() =>
                {
                    // The handler is detached whether or not the results are shown, so a later
                    // scan does not also feed this collector.
                    svc.DuplicateFileScanProgressUpdated -= onProgress;
                    if (cts.IsCancellationRequested || Current?.Screen != progress) return;
                    // KeepIndex 0 means keep the newest copy of each group; any other index keeps
                    // the oldest.
                    ShowDuplicates(svc, found.Snapshot(), vm.KeepEnabled, vm.KeepIndex == 0);
                }));
            });
            return vm;
        }

        /// <summary>
        /// Lists every found file grouped as duplicates, ticks all but one copy per group when
        /// keepOne is set, and wires the commands that drop a row or move the ticked files away.
        /// </summary>
        private void ShowDuplicates(Services.Interfaces.DuplicateFinder.IDuplicateFileScanService svc, List<Services.Utilss.FindDataInfo> files, bool keepOne, bool keepNewest)
        {
            // Joins the two 32-bit halves of the Win32 find data into one number: high 1 and low
            // 16 gives 4294967312 bytes. The unchecked uint cast keeps a low half at or above 2^31
            // from turning negative.
            Func<Services.Utilss.FindDataInfo, long> size = f => ((long)f.FindData.nFileSizeHigh << 32) | unchecked((uint)f.FindData.nFileSizeLow);
            // The same joining for the last-write FILETIME, so larger values mean later writes.
            Func<Services.Utilss.FindDataInfo, long> written = f => ((long)f.FindData.ftLastWriteTime.dwHighDateTime << 32) | unchecked((uint)f.FindData.ftLastWriteTime.dwLowDateTime);

            var vm = new ResultDetailViewModel
            {
                Title = Services.Localization.Loc.T("Tools.Dup.Title"), Description = Services.Localization.Loc.T("Tools.Dup.ResultsDescription")
            };

            // Remember how much room the extra copies take, whether or not we act on any of it.
            try
            {
                // Per group, every copy except the most recently written one counts: three 10 MB
                // copies record 20 MB. A failure here is swallowed so the results still appear.
                var total = files.GroupBy(f => f.GroupId)
                    .Sum(g => g.OrderByDescending(written).Skip(1).Sum(size));
                Services.Utils.TuneupStatus.MarkDuplicates(total);
            }
            catch (Exception) { }

            // Keep the oldest or the newest of each group; the rest are selected
            foreach (var group in files.GroupBy(f => f.GroupId))
            {
                // When copies share the same write time, the first of them in group order is kept,
                // because OrderBy and OrderByDescending keep input order for ties.
                var keep = keepNewest ? group.OrderByDescending(written).First() : group.OrderBy(written).First();
                foreach (var f in group)
                    vm.Rows.Add(new ResultDetailRow { Data = f, Name = System.IO.Path.GetFileName(f.FullPath), Path = f.FullPath,
                        Size = FormatBytes(size(f)), IsChecked = keepOne && !ReferenceEquals(f, keep) });
            }
            var checkedRows = vm.Rows.Where(r => r.IsChecked).ToList();
            vm.Count           = files.Count == 0 ? Services.Localization.Loc.T("Tools.Dup.NoneFound") : Services.Localization.Loc.P("Tools.Dup.Files", files.Count);
            // Counts and sizes the rows ticked when the list was built.
            vm.SelectedSummary = Services.Localization.Loc.P("Tools.Dup.Selected", checkedRows.Count, FormatBytes(checkedRows.Sum(r => size((Services.Utilss.FindDataInfo)r.Data))));
            vm.BackCommand     = new DelegateCommand(() => Go("dupfinder"));
            // Not a duplicate: drop the row from the list
            vm.IgnoreCommand   = new DelegateCommand<ResultDetailRow>(r =>
            {
                if (r == null) return;
                vm.Rows.Remove(r);
                // Setting Current again with the same view model puts the shortened list back on
                // screen.
                Current = new ScreenHolder { Key = "dupfinder", Screen = vm };
            });
            vm.CleanCommand    = new DelegateCommand(() =>
            {
                var del = vm.Rows.Where(r => r.IsChecked).Select(r => (Services.Utilss.FindDataInfo)r.Data).ToList();
                // Nothing happens when no row is ticked or the user declines the confirmation.
                if (del.Count == 0 || !Confirm(Services.Localization.Loc.P("Tools.Dup.MoveConfirm", del.Count), "DraleRel")) return;
                // Clean runs with no cancellation; once its task completes, the number of chosen
                // files is reported and the picker is shown again.
                svc.Clean(del, System.Threading.CancellationToken.None).ContinueWith(t => Run(() =>
                {
                    if (t.IsFaulted) Log("dupfinder clean", t.Exception);
                    else Tell(Services.Localization.Loc.P("Tools.Dup.Moved", del.Count));
                    Go("dupfinder");
                }));
            });
            Current = new ScreenHolder { Key = "dupfinder", Screen = vm };
        }

        /// <summary>
        /// Builds the installed-programs list, starts a low-priority pass that fills in missing
        /// sizes and last-use times, and wires normal and forced removal. A list stored in
        /// _uninstallLast is used in place of a fresh query.
        /// </summary>
        private object BuildUninstaller()
        {
            var svc       = Get<Services.Interfaces.Uninstaller.IUninstallerService>();
            // Mutated by the closure below - hoisted to a local before use.
            var cached = _uninstallLast;
            _uninstallLast = null;
            List<Services.Model.Uninstaller.InstalledAppModel> apps;
            if (svc != null)
            {
                apps = cached ?? svc.GetInstalledApps();
            }
            else
            {
                // Without the uninstaller service the list is empty, no background pass starts,
                // and both remove commands do nothing.
                apps = new List<Services.Model.Uninstaller.InstalledAppModel>();          // not wired in this build
            }
            var vm = new UninstallerViewModel { BackCommand = BackCommand, KeepGivenOrder = true };

            // Last-used times for the listed programs, filled in by the background pass below.
            LastUsedSources sources = LastUsedSources.Load();
            // Paths compare as paths - reinstalls rewrite case and separators
            HashSet<string> autostart = new HashSet<string>(AutostartNormalized(), StringComparer.OrdinalIgnoreCase);
            // The name alone doesn't identify a program, so the key pairs name with publisher.
            Func<Services.Model.Uninstaller.InstalledAppModel, ProgramRow> row = a => new ProgramRow
            {
                Name = a.Name, Publisher = a.Publisher, Detail = a.Path, Size = FormatBytes(a.Size), Data = a, IsChecked = false
            };
            // Key for finding a row again: "Viewer" by "Acme" gives "Viewer|Acme", and a null
            // publisher gives "Viewer|".
            Func<Services.Model.Uninstaller.InstalledAppModel, string> appKey = a => a.Name + "|" + (a.Publisher ?? "");
            // Entries without a name are left out and the rest are sorted by name; KeepGivenOrder
            // is set above.
            vm.Programs = apps.Where(a => !string.IsNullOrEmpty(a.Name)).OrderBy(a => a.Name).Select(row).ToList();
            // A search or sort saved before a removal is applied once and then cleared, so only
            // the screen rebuilt right after that removal gets it.
            if (_uninstallerSearch != null) { vm.Search = _uninstallerSearch; _uninstallerSearch = null; }
            if (_uninstallerSort != null) { vm.SortIndex = _uninstallerSort.Value; _uninstallerSort = null; }
            if (svc != null)
                RunLow(ThreadPriority.BelowNormal, () =>
                {
                    // Sizes are computed only for programs with no size and a known folder; a
                    // result of zero or less leaves the row as it is.
                    foreach (var a in apps)
                        if (a.Size <= 0 && !string.IsNullOrEmpty(a.Path))
                        {
                            long size = Services.Uninstaller.UninstallerService.ComputeSize(a.Path);
                            if (size > 0)
                            {
                                a.Size = size;
                                Run(() =>
                                {
                                    // The row is found by name and publisher and may be gone if
                                    // the program was removed meanwhile, in which case the update
                                    // is skipped.
                                    var sized = vm.Find(appKey(a));
                                    if (sized != null) sized.Size = FormatBytes(size);
                                });
                            }
                        }
                    // Works on a copy of the rows and only sets a last-use label when the evidence
                    // gives a known answer.
                    foreach (var r in vm.Programs.ToList())
                    {
                        var a = r.Data as Services.Model.Uninstaller.InstalledAppModel;
                        if (a == null) continue;
                        var lu = sources.Decide(sources.For(a.Path, autostart.Contains(Services.Usage.LastUsedRules.NormalizePath(a.Path) ?? ""), false));
                        if (lu.Known) Run(() => r.LastUsed = lu.Label);
                    }
                });

            Action<ProgramRow, bool> uninstall = (programRow, forced) =>
            {
                var target = programRow?.Data as Services.Model.Uninstaller.InstalledAppModel;
                if (svc == null || target == null) return;
                // The question is the normal or forced confirmation text followed by the program
                // name on its own line.
                string question = (forced ? Services.Localization.Loc.T($"PopUp.Confirm.UninstallForced") : Services.Localization.Loc.T($"PopUp.Confirm.Uninstall")) + "\n" + target.Name;
                if (!Confirm(question, "DraleRel")) return;
                // Saved now so the screen rebuilt by Go keeps the user's search and sort.
                _uninstallerSearch = vm.Search;
                _uninstallerSort = vm.SortIndex;
                // Background, so the band can say the program is on its way out
                Task.Run(() =>
                {
                    // Forced removal passes the install path and RealUninstallPath to Uninstall;
                    // normal removal goes through GetAppModuleFromUninstaller with the app model.
                    var ok = forced
                        ? svc.Uninstall(target.Path, target.RealUninstallPath, target.Name)
                        : svc.GetAppModuleFromUninstaller(target, target.Name);
                    // Read after the removal ends and stored for the next build of this screen,
                    // which then skips its own query.
                    _uninstallLast = svc.GetInstalledApps();      // the same snapshot for the follow-up pass
                    Run(() =>
                    {
                        if (ok)
                        {
                            // Uninstall removed the registry key. Nothing is moved and
                            // nothing is deleted behind your back - the folder and its
                            // settings are left exactly where the program put them.
                            Band("popup.result.off", Loc.F("Result.Removed", target.Name), "uninstaller",
                                f => f == null || (f.Name == target.Name && f.Publisher == target.Publisher), extraFolder: target.Path);
                            vm.Remove(appKey(target));            // computed before the removal, so it names exactly what this row did
                            // Forced and automatic removal are indistinguishable here -
                            // both reporting a reboot as needed would queue one every time
                            RebootRequired = forced;
                        }
                        else
                        {
                            Tell(forced ? Loc.T("Tools.Uninstaller.ForceCantRemove") : Loc.T("Tools.Uninstaller.UninstallCouldNot"));
                            // The uninstaller screen is shown again; after a removal Band shows it.
                            Go("uninstaller");
                        }
                    });
                });
            };
            vm.UninstallCommand = new Prism.Commands.DelegateCommand<ProgramRow>(row0 => uninstall(row0, false));
            vm.ForceCommand     = new Prism.Commands.DelegateCommand<ProgramRow>(row0 => uninstall(row0, true));
            return vm;
        }
    }
}
