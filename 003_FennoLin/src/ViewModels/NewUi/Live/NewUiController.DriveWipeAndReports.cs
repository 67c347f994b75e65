/*
 * Builds three screens of the controller: the drive shredder's rows and wipe flow, the process
 * monitor, and the system report. A drive row's commands call StartWipe, which checks the drive
 * again and asks for confirmation. It then switches Current to a progress screen, subscribes to
 * the service's progress events (mapped by ShredProgress) and, when the task ends, unsubscribes
 * and returns to the shredder page. The process monitor and system report keep their row order
 * across a refresh through the paired fields _pmKeepOrder/_pmOrder and _srKeepOrder/_srOrder.
 * Their CPU readings, later trust ratings and streamed report parts are produced off the calling
 * thread and handed to Run before rows are touched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Prism.Commands;
using Prism.Mvvm;
using Services;
using Services.Definitions;
using Services.DriveShredder;
using Services.Interfaces;
using Services.Interfaces.DriveShredder;
using Services.Localization;
using Services.Models.Antispyware;
using Services.Reputation;
using Services.TrustRating;
using FennoLin.ViewModels.NewUi.Screens;
using FennoLin.Views.NewUi;

namespace FennoLin.ViewModels.NewUi.Live
{
    public partial class NewUiController : BindableBase
    {
        #region Drive shredder

        /// <summary>
        /// Builds a drive row: its kind, title and details, and the commands that wipe the
        /// whole drive or only its free space.
        /// </summary>
        private DriveRow DriveRowFor(ShredDrive d, DriveShredderViewModel vm)
        {
            // Each kind gets its own localized label; the default covers Internal and any kind not
            // listed.
            string kind;
            switch (d.Kind) {
                case ShredDriveKind.UsbStick:
                    kind = Loc.T("Secure.DriveShredder.Kind.UsbStick");
                    break;
                case ShredDriveKind.MemoryCard:
                    kind = Loc.T("Secure.DriveShredder.Kind.MemoryCard");
                    break;
                case ShredDriveKind.ExternalDrive:
                    kind = Loc.T("Secure.DriveShredder.Kind.ExternalDrive");
                    break;
                case ShredDriveKind.InternalSsd:
                    kind = Loc.T("Secure.DriveShredder.Kind.InternalSsd");
                    break;
                default:
                    kind = Loc.T("Secure.DriveShredder.Kind.Internal");
                    break;
            }

            // An unlabelled internal drive is named by its letter; an unlabelled USB stick,
            // memory card or external drive keeps its kind in the title.
            bool unnamedInternal = (d.Kind == ShredDriveKind.Internal || d.Kind == ShredDriveKind.InternalSsd);
            // With Label "Backup" the title is "Backup (" + Letter + ")". An unlabelled Internal
            // or InternalSsd drive uses the NoLabel text with the letter, and an unlabelled USB
            // stick uses its kind label followed by the letter.
            string title = !String.IsNullOrEmpty(d.Label) ? d.Label + " (" + d.Letter + ")"
                : unnamedInternal ? Loc.F("Secure.DriveShredder.NoLabel", d.Letter)
                : kind + " (" + d.Letter + ")";

            // IsFlash is false whenever a whole-drive wipe is blocked, even on flash media. The
            // reason codes "windows" and "app" get their own text, and any other non-null code
            // disables the wipe with no text.
            var row = new DriveRow {
                Letter = d.Letter,
                Title = title,
                Details = Loc.F("Secure.DriveShredder.Row", kind, d.FileSystem, Loc.Bytes(d.FreeBytes), Loc.Bytes(d.TotalBytes)),
                IsFlash = d.IsFlash && d.EntireBlocked == null,
                // A drive Windows or DraleRel runs from can't be shredded whole.
                CanWipeEntire = d.EntireBlocked == null,
                EntireBlockedText = d.EntireBlocked == "windows" ? Loc.T("Secure.DriveShredder.Blocked.Windows")
                    : d.EntireBlocked == "app" ? Loc.T("Secure.DriveShredder.Blocked.App")
                    : null,
            };
            // Both commands capture this drive, title and view model and differ only in the entire
            // flag; every check happens when the command runs, not when the row is built.
            row.WipeEntireCommand = new DelegateCommand(() => StartWipe(d, title, true, vm));
            row.WipeFreeCommand = new DelegateCommand(() => StartWipe(d, title, false, vm));
            return row;
        }

        /// <summary>
        /// Confirms and runs the shred of one drive, showing its progress and then the result
        /// on the drive shredder page.
        /// </summary>
        private void StartWipe(ShredDrive d, string title, bool entire, DriveShredderViewModel vm)
        {
            // The drive may have gone since the list was drawn.
            if (!ShredDrives.Present(d.Root)) {
                // The drive shredder key is passed so that page is drawn again from a fresh drive
                // list.
                Tell(Loc.F("Tools.DriveShredder.Gone", d.Letter));
                RefreshIf("driveshredder");
                return;
            }
            if (entire) {
                // Checked again now — a drive that was fine when the list was drawn may not be now.
                string refused = ShredDrives.EntireBlockedReason(d.Root,
                    Path.GetPathRoot(Environment.SystemDirectory),
                    Path.GetPathRoot(AppDomain.CurrentDomain.BaseDirectory));
                // The reason is worked out against the roots of the system directory and of the
                // app's base directory; either refusal ends before any confirmation is shown.
                if (refused == "windows") {
                    Tell(Loc.T("Tools.DriveShredder.NotWindowsDrive"));
                    return;
                }
                else if (refused == "app") {
                    Tell(Loc.T("Tools.DriveShredder.NotAppDrive"));
                    return;
                }
                // The confirm window shows the first entries the drive holds and its size.
                int PeekCount;
                // Up to six entry names come back, and PeekCount is filled through the out
                // parameter; both go to the confirm window.
                List<string> peek = ShredDrives.FirstEntries(d.Root, 6, out PeekCount);
                // Only non-blank parts are joined: Label "Backup" with an empty Model gives
                // "Backup". If both are blank the string is empty and the letter is shown instead.
                var PeekLabel = string.Join(" · ",
                    new [] { d.Label, d.Model }.Where(s => !String.IsNullOrWhiteSpace(s)));
                var owner = Application.Current?.MainWindow;
                // A refusal returns before anything is started, so the current screen stays as it
                // is.
                if (!ConfirmWipeWindow.Ask(owner, d.Letter,
                        String.IsNullOrEmpty(PeekLabel) ? d.Letter : PeekLabel,
                        Loc.Bytes(d.TotalBytes), d.FileSystem, peek, PeekCount))
                    return;
            }
            else {
                // A free-space wipe of an SSD gets its own warning; any other drive a plain confirm.
                if (d.IsSsd) {
                    // A false answer from the SSD warning cancels in the same way as a declined
                    // confirm.
                    if (!SsdWarningWindow.Ask(Application.Current?.MainWindow))
                        return;
                }
                else if (!Confirm(Loc.F("Tools.DriveShredder.ConfirmEmpty", title), "DraleRel"))
                    return;
            }
            // PassesIndex is the drive shredder page's pass choice, turned into pass settings by
            // ShredTypes.
            var svc = Get<IDriveShredderService>();
            var passInfo = ShredTypes.ForShredderIndex(vm.PassesIndex);
            // One drive, shaped the way a scanned result is so the service can be called directly.
            var drives = new List<SpywareOptionInfo> {
                new SpywareOptionInfo {
                    // The title becomes the display name; the root path and the free and total
                    // sizes are taken from the drive as it was listed.
                    DisplayName = title,
                    Paths = new[] { d.Root },
                    IsDriveOption = true,
                    FreeSpaceInBytes = d.FreeBytes,
                    TotalSpaceInBytes = d.TotalBytes,
                }
            };
            // The scanning screen shows the shred's progress; when it ends or is cancelled
            // the drive shredder page comes back.
            var progress = new ScanningViewModel {
                Heading = Loc.T("Tools.DriveShredder.Shredding"),
                CurrentCategory = Loc.T("Tools.DriveShredder.Title"),
                Categories = new List<ScanCategoryRow>(),
                Step = 3, ShowSteps = false, ShowFound = false,
            };
            // The token goes to the service, and the cancel command also calls
            // CancelDriveShredding with any exception swallowed. It navigates back at once without
            // waiting for the task to end.
            var cts = new CancellationTokenSource();
            progress.CancelCommand = new DelegateCommand(() => {
                cts.Cancel();
                try { svc.CancelDriveShredding(); } catch (Exception) { }
                Go("driveshredder", false, false);
            });
            // The handler is held in a variable so the same delegate can be removed when the task
            // ends. Passing progress.Percent as the current value is what keeps the bar from
            // moving back.
            EventHandler<DriveShredderProgressEventArgs> Handler = (s2, e2) => Run(() => {
                // The service reports each stage over its own 0-100; the stages are mapped onto
                // one overall percent that never goes back.
                try {
                    var PctAndStage = ShredProgress(e2.Stage, e2.StageProgress, progress.Percent);
                    progress.Percent = PctAndStage.Item1;
                    progress.CurrentDetail = PctAndStage.Item2 + " · " + e2.DriveName;
                }
                catch (Exception) { }
            });
            svc.DriveShredderProgressUpdated += Handler;
            // The progress screen must be current before the shred starts, because the completion
            // step only reports when Current still holds this same progress screen.
            Current = new ScreenHolder { Key = "driveshredder", Screen = progress };
            svc.StartDriveShredding(drives,
                entire ? ShredOperation.ShredFullDrive : ShredOperation.ShredEmptySpaceOnly,
                passInfo, cts.Token)
                .ContinueWith(t => Run(() => {
                    // Unsubscribing first, whatever the outcome, stops this handler from writing
                    // to a progress screen that is no longer shown during later wipes.
                    svc.DriveShredderProgressUpdated -= Handler;
                    if (t.IsFaulted)
                        Log("driveshredder wipe", t.Exception);
                    // After a cancel, or after the user has moved to another screen, no message is
                    // shown and no navigation happens.
                    if (cts.IsCancellationRequested || Current?.Screen != progress)
                        return;
                    // The removed and format-failed lists are read only from the concrete service.
                    // When the cast gives null, the removed count falls back to 0 and the lifted
                    // comparison null > 0 is false, so only a missing drive changes the outcome.
                    var DoneSvc = svc as DriveShredderService;
                    // A drive removed mid-shred is reported as such.
                    if ((DoneSvc?.RemovedDrives.Count ?? 0) > 0 || !ShredDrives.Present(d.Root)) {
                        Tell(Loc.F("Tools.DriveShredder.Removed", d.Letter));
                    }
                    else if (DoneSvc?.FormatFailedDrives.Count > 0) {
                        Tell(Loc.F("Tools.DriveShredder.FormatFailed", d.Letter));
                    }
                    else {
                        // An unknown file system is passed as an empty string to the done text.
                        Tell(entire
                            ? Loc.F("Tools.DriveShredder.DoneEntire", d.Letter, string.IsNullOrEmpty(d.FileSystem) ? "" : d.FileSystem)
                            : Loc.F("Tools.DriveShredder.DoneFree", d.Letter));
                    }
                    Go("driveshredder", false, false);
                }));
        }

        /// <summary>
        /// Maps a shred stage and its own 0-100 progress onto one overall percent and the
        /// stage's label. Each stage gets its share of the bar; the percent never goes back.
        /// </summary>
        internal static Tuple<double, String> ShredProgress(String Stage, double StagePercent, double Current)
        {
            // Stage progress is clamped first, so 120 counts as 100 and -5 as 0.
            var p = Math.Max(0.0, Math.Min(100.0, StagePercent));
            double total;
            string label;
            switch (Stage ?? "") {
                // Analyzing fills 0-30: at 50 the total is 15.
                case "Analyzing drive":
                    total = p * 0.30;
                    label = Loc.T("Tools.DriveShredder.Stage.Analyzing");
                    break;
                case "Shredding drive":
                    // Shredding fills 30-95: at 40 the total is 30 + 26 = 56, and at 100 it is 95.
                    total = 30.0 + p * 0.65;
                    label = Loc.T("Tools.DriveShredder.Stage.Shredding");
                    break;
                case "Clearing data..":
                    total = 97.0;
                    label = Loc.T("Tools.DriveShredder.Stage.Clearing");
                    break;
                case "Drive shred finished":
                    total = 100.0;
                    label = Loc.T("Tools.DriveShredder.Stage.Finished");
                    break;
                // A null stage becomes "" and falls here with any unknown stage, keeping the
                // current percent under the generic shredding label.
                default:
                    total = Current;
                    label = Loc.T("Tools.DriveShredder.Shredding");
                    break;
            }
            // Taking the larger value keeps the bar from moving back: with Current 56 and an
            // Analyzing report of 80, the total is 24 and the result stays 56. The result is then
            // rounded to a whole percent.
            return Tuple.Create(Math.Round(Math.Max(Current, total)), label);
        }

        #endregion

        #region Process Monitor

        /// <summary>The row's key: pid and path, since a pid can be reused.</summary>
        private static string PmKey(ProcessRow r)
        {
            // A process row with pid 1234 gives "1234|" followed by its path; a row whose Data is
            // not a ProcessInfo falls back to its name.
            return r.Data is ProcessInfo p ? (p.Pid.ToString() + "|" + p.Path) : r.Name;
        }

        private object BuildProcessMon()
        {
            // One monitor service is created on first use and reused by every later build and by
            // the CPU task.
            _pm = _pm ?? new ProcessMonitorService();
            var snapshot = _pm.Snapshot(false);
            var vm = new ProcessMonViewModel {
                BackCommand = BackCommand,
                KeepGivenOrder = true,
                RefreshCommand = new DelegateCommand(() => { _pmKeepOrder = true; Refresh(); }),
            };
            var rows = new List<ProcessRow>();
            foreach (var p in snapshot) {
                TrustResult t = default(TrustResult);
                // A process without a path is rated Safe with the system publisher label. The
                // others take only a cached rating here; uncached ones are rated later.
                if (String.IsNullOrEmpty(p.Path))
                    t = new TrustResult { Level = TrustLevel.Safe, Publisher = Loc.T("Tools.ProcessMon.SystemPublisher") };
                else
                    TrustRatingService.TryGetCached(p.Path, ref t);
                p.Trust = t;
                rows.Add(new ProcessRow {
                    Data = p,
                    Name = p.Name,
                    Path = p.Path,
                    Cpu = "—",
                    Memory = ToolsMemory(p.MemoryMB),
                    Trust = TrustDisplay.Label(t),
                });
            }
            // Every process in the snapshot is recorded with the trust it has just been given.
            UnknownItems.Note(snapshot.Select(p => new UnknownSeen(
                p.Path, "process", p.Trust)).ToList());
            // A refresh keeps the previous order; otherwise the rows go in trust order.
            rows = _pmKeepOrder && _pmOrder != null
                ? TrustDisplay.KeepOrder(rows, _pmOrder, PmKey)
                : rows.ByTrust(0, r => r.Trust, r => r.Name).ToList();
            // The flag is cleared so only the build right after a refresh or an end-process keeps
            // the old order. The order saved next is what that build reuses.
            _pmKeepOrder = false;
            _pmOrder = rows.Select(PmKey).ToList();
            vm.Processes = rows;
            // CPU needs two readings, so it is read again a second later on its own task and
            // filled into the rows in place, leaving their order as it is.
            var pm = _pm;
            // The task works on the same row list the view model holds, so values written later
            // appear in place. If the second snapshot fails it is logged and the CPU column keeps
            // its dash.
            Task.Run(async () => {
                await Task.Delay(1000).ConfigureAwait(false);
                Dictionary<int, float> cpu;
                try {
                    // Grouping by pid and taking the first entry keeps a repeated pid from making
                    // ToDictionary throw.
                    cpu = pm.Snapshot(false).GroupBy(p => p.Pid)
                        .ToDictionary(g => g.Key, g => g.First().CpuPercent);
                }
                catch (Exception ex) {
                    Log("processmon cpu", ex);
                    return;
                }
                // The readings are written to the rows through Run, the same route the other
                // background paths here use before touching rows.
                Run(() => {
                    foreach (var r in rows) {
                        var p = (ProcessInfo)r.Data;
                        if (cpu.TryGetValue(p.Pid, out float c)) {
                            p.CpuPercent = c;
                            r.Cpu = TrustDisplay.Cpu(c);
                        }
                    }
                });
            });
            // Rows still being checked are rated later and updated in place.
            RateLater(rows.Where(r => r.Trust == "Checking…").Select(r => ((ProcessInfo)r.Data).Path),
                done => { foreach (var r in rows) {
                    // Only rows still showing "Checking…" that have a path present in the finished
                    // results are updated; both the ProcessInfo and the label change.
                    var p = (ProcessInfo)r.Data;
                    if (r.Trust == "Checking…" && p.Path != null && done.TryGetValue(p.Path, out var g)) {
                        p.Trust = g; r.Trust = TrustDisplay.Label(g);
                    }
                } });
            // The command needs a selected process and a confirmation. Whether or not ending it
            // succeeds, the list is rebuilt keeping its current order.
            vm.EndProcessCommand = new DelegateCommand(() => {
                var p = vm.Selected?.Data as ProcessInfo;
                if (p == null) { Tell(Loc.T("Tools.ProcessMon.SelectFirst")); return; }
                if (!Confirm(Loc.F("Tools.ProcessMon.EndConfirm", p.Name), "DraleRel")) return;
                if (!ProcessMonitorService.EndProcess(p.Pid))
                    Tell(Loc.F("Tools.ProcessMon.EndFailed", p.Name));
                _pmKeepOrder = true; Refresh();
            });
            return vm;
        }

        #endregion

        #region System report

        // The system report: start-up items and services, read in parts and rated by trust,
        // with export, disable and the send bar.
        private object BuildSysReport()
        {
            // When the service is missing, IsReading starts false, nothing is read, and the list
            // stays empty.
            var svc = Get<IAdvancedSystemReportService>();
            var items = new List<SystemItem>();
            var vm = new SysReportViewModel {
                BackCommand = BackCommand, KeepGivenOrder = true,
                IsReading = svc != null,
            };
            // The send bar works on the items read so far.
            vm.SendBar = new SendReportBarViewModel(
                () => items.ToList(),
                IsPro);
            vm.SendBar.GetProCommand = GetProFor("sysreport");
            vm.RefreshCommand = new DelegateCommand(() => { _srKeepOrder = true; Refresh(); });
            // The send bar's suspicious files: the existing executables of the items rated
            // Suspicious, fed again whenever the ratings change.
            Action feedSuspicious = () => vm.SendBar.SuspiciousFiles = items
                .Where(i => i.Trust?.Level == TrustLevel.Suspicious)
                .Select(i => i.ExePath)
                .Where(p => !String.IsNullOrEmpty(p) && File.Exists(p))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The order key comes from the underlying item, so a rebuilt row lines up with its
            // earlier position.
            Func<ReportRow, string> srKey = x => SystemReportItems.KeyOf((SystemItem)x.Data);
            var rows = new List<ReportRow>();
            // A refresh or a disable keeps the previous order; otherwise the finished list is
            // put in trust order.
            bool keepOrder = _srKeepOrder && _srOrder != null;
            // The keep flag and the old order are captured before the flag is reset, so the
            // background read works from the values as they were when this build started.
            var oldOrder = _srOrder;
            _srKeepOrder = false;
            if (svc != null) {
                // Each part is rated from the cache as it is read and shown at once; the rest
                // is rated afterwards.
                RunLow(ThreadPriority.BelowNormal, () => {
                    var Logger = Get<ILog>();
                    try { SystemReportItems.ReadStreaming(Logger, true, part => {
                        foreach (var i in part) {
                            // Only cached results are used while streaming; an item that needs a
                            // real lookup ends up showing "Checking…" and is rated after the read.
                            i.Trust = TrustRatingService.CachedOnly(() => SystemReportItems.Rate(i)); }
                        var newRows = part.Select(SysReportRow).ToList();    // rated above — the row reads them
                        Run(() => {
                            items.AddRange(part);
                            rows.AddRange(newRows);
                            // While parts are still arriving the list shows either the kept order
                            // or arrival order; the trust sort is applied only once reading ends.
                            vm.Items = keepOrder ? TrustDisplay.KeepOrder(rows, oldOrder, srKey) : rows.ToList();
                        });
                    }); }
                    catch (Exception ex) { Log("sysreport read", ex); }
                    // This also runs when the read threw, since the catch falls through. The final
                    // order is stored for the next refresh and the reading state is cleared.
                    Run(() => { var o = keepOrder ? TrustDisplay.KeepOrder(rows, oldOrder, srKey)
                            : rows.ByTrust(0, e => e.Trust, g => g.Name).ToList();
                        _srOrder = o.Select(srKey).ToList(); vm.Items = o; vm.IsReading = false;
                        feedSuspicious(); });
                    // The pending rows are taken from the view model on the UI side, then rated
                    // one at a time on this worker; a failed rating is logged and that row is
                    // skipped.
                    var pending = new List<ReportRow>(); InvokeOnUi(() => pending = vm.Items.Where(k => k.Trust == "Checking…").ToList());
                    foreach (var r in pending) {
                        var i = (SystemItem)r.Data; TrustResult t;
                        try { t = SystemReportItems.Rate(i); } catch (Exception ex) { Log("sysreport rate", ex); continue; }
                        // i and t are declared inside the loop, so each queued update captures its
                        // own item and result.
                        Run(() => { i.Trust = t; r.Trust = TrustDisplay.Label(t); });
                    }
                    // The suspicious files are fed again after the slow ratings, since those can
                    // add Suspicious items, and then every item is recorded with its final trust.
                    Run(feedSuspicious);
                    Run(() => UnknownItems.Note(items.Select(x => new UnknownSeen(x.ExePath, x.Type.ToString(), x.Trust)).ToList()));
                });
            }
            // Export asks for a file name and hands saving to the service; the saved message is
            // queued through Run when the save task ends.
            vm.ExportCommand = new DelegateCommand(() => {
                if (svc == null) return;
                var dlg = new System.Windows.Forms.SaveFileDialog {
                    FileName = Loc.T("Tools.SysReport.ExportFileName"), Filter = Loc.T("Tools.SysReport.ExportFilter")
                };
                using (dlg) {
                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                        svc.SaveReportAsync(dlg.FileName, CancellationToken.None).ContinueWith(t => Run(() => {
                            if (t.IsFaulted) { Log("sysreport export", t.Exception); Tell(t.Exception.GetBaseException().Message); return; }
                            Tell(Loc.F("Tools.SysReport.Saved", dlg.FileName)); }));
                    }
                }
            });
            // Disable works on the selected row, or else on every row whose label is "Suspicious".
            vm.DisableCommand = new DelegateCommand(() => {
                if (svc == null) return;
                // The selected row, else every row rated Suspicious.
                List<SystemItem> targets = vm.Selected != null
                    ? new List<SystemItem> { (SystemItem)vm.Selected.Data }
                    : vm.Items.Where(r => r.Trust == "Suspicious").Select(r => (SystemItem)r.Data).ToList();
                var list = targets.ToList();
                // An empty target list only shows a hint; nothing is sent to the service.
                if (list.Count == 0) { Tell(Loc.T("Tools.SysReport.SelectToDisable")); return; }
                // The plural-aware text is given the count, so one item and several items read
                // differently.
                if (!Confirm(Loc.P("Tools.SysReport.DisableConfirm", list.Count), "DraleRel")) return;
                // After the fix the page is rebuilt keeping its order, so disabled entries stay
                // where they were.
                svc.FixAsync(list, CancellationToken.None).ContinueWith(_ => Run(() => {
                    _srKeepOrder = true; RefreshIf("sysreport"); }));
            });
            return vm;
        }

        private static ReportRow SysReportRow(SystemItem i)
        {
            // The row's trust label is read from the item's Trust, so the rating has to be set
            // before the row is built.
            var loc = SystemReportItems.LocationOf(i);
            return new ReportRow {
                Data = i,
                Name = DisplayName(i),
                Kind = KindText(i.Type),
                Location = loc,
                FullLocation = FullLocationText(i, loc),
                Trust = TrustDisplay.Label(i.Trust),
            };
        }

        /// <summary>
        /// With data "C:\a.exe -x" and target "C:\a.exe", the text has the location, a data line
        /// and a file line. A target equal to the data, ignoring case, is left out.
        /// </summary>
        private static string FullLocationText(SystemItem i, string location)
        {
            var data = SystemReportItems.DataOf(i);
            var target = SystemReportItems.TargetFileOf(i);
            string text = location;
            if (data != null)
                text += Environment.NewLine + Loc.F("Tools.SysReport.DataLine", data);
            if (target != null && !String.Equals(target, data, StringComparison.OrdinalIgnoreCase))
                text += Environment.NewLine + Loc.F("Tools.SysReport.FileLine", target);
            return text;
        }

        /// <summary>
        /// The row's name; a scheduled task's name is shown with its accelerator markers stripped.
        /// </summary>
        internal static string DisplayName(SystemItem i)
        {
            // A null display name falls back to Value; only scheduled tasks have their accelerator
            // markers stripped.
            var name = i.DisplayName ?? i.Value;
            return i.Type == SystemItemType.ScheduledTask ? StripAccelerator(name) : name;
        }

        #endregion
    }
}
