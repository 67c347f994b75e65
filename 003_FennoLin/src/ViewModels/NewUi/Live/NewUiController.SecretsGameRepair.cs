/*
 * Builds the view models for four screens and wires their commands: the secret-read alerts and
 * secrets file scan, the game session report, and Windows repair with its crash list. Each Build
 * method reads its data when the screen is built and returns a fresh view model. Slow work (file
 * scan, service requests, repair, installed-app lookup) runs on Task.Run, and results go back
 * through Run. Commands that change state end in Refresh() or a navigation, so the screen is
 * rebuilt from current data. One exception is the repair screen: its view model stays live in
 * _repairLive while _repairRunning is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows;
using Prism.Commands;
using Prism.Mvvm;
using Services.GameReport;
using Services.Localization;
using Services.Modes;
using Services.PcHealth;
using Services.SecretsGuard;
using System.Diagnostics;
using Services.Model.Uninstaller;
using Services.WindowsRepair;
using Services.Admin;
using Services.Interfaces;
using Services.Interfaces.Uninstaller;
using FennoLin.ViewModels.NewUi.Screens;
using Services.Utils;

namespace FennoLin.ViewModels.NewUi.Live
{
    /// <summary>
    /// Bridges the new UI to the services.
    /// </summary>
    public partial class NewUiController : BindableBase
    {
        private object BuildSecrets()
        {
            // Without Pro the screen gets only its back and upgrade commands, so every list below
            // stays empty.
            var vm = new SecretsViewModel { IsPro = IsPro, BackCommand = BackCommand, GetProCommand = GetProFor("secretsguard") };
            if (!IsPro) return vm;

            // Counts only the decoys whose file still exists on disk, so deleted decoys drop out
            // of the number.
            vm.DecoyLine = Loc.P("Secure.Secrets.Decoys", SecretDecoys.Load().Count(d => File.Exists(d.Path)));
            var log = SecretsGuardHost.Load();
            // Shows at most the first 20 alerts, in the order the log holds them.
            foreach (var a in log.Alerts.Take(20))
            {
                // Any read that hit a decoy counts as "decoy" whatever its kind, and duplicates
                // collapse. For example, two reads of one kind plus one decoy read give two
                // checklist entries.
                var kinds = a.Read.Select(r => r.Decoy ? "decoy" : r.Kind).Distinct().ToList();
                var row = new SecretsAlertRow
                {
                    Id = a.Id,
                    Program = Path.GetFileName(a.Program),
                    Path = a.Program,
                    Trust = a.Trust == "System" ? "Safe" : a.Trust,
                    When = Loc.DateTimeShort(a.TimeUtc.ToLocalTime()),
                    ReadLine = Loc.F("Secure.Secrets.ReadLine", SecretTargets.ReadList(a.Read, null, 6)),
                    FromLine = string.Join(" · ", new[]
                    {
                        a.DownloadedFrom != null ? Loc.F("Secure.Secrets.From", a.DownloadedFrom) : null,
                        a.FileCreatedUtc.HasValue ? Loc.F("Secure.Secrets.FileDate", Loc.Date(a.FileCreatedUtc.Value.ToLocalTime())) : null
                    }.Where(x => x != null)),
                    Open = string.IsNullOrEmpty(a.Decision),
                    IsBlocked = a.Decision == "blocked",
                    IsAllowed = a.Decision == "allowed"
                };
                row.Result = row.IsBlocked ? Loc.T("Secure.Secrets.Blocked")
                           : row.IsAllowed ? Loc.T("Secure.Secrets.Allowed") : null;
                // An allowed program needs no follow-up, so it gets no checklist.
                if (!row.IsAllowed)
                    foreach (var k in kinds)
                        row.Checklist.Add(Loc.T("Secure.Secrets.Check." + Cap(k)));
                vm.Alerts.Add(row);
            }

            // Blocking asks for confirmation first; allowing does not.
            vm.BlockCommand = new DelegateCommand<SecretsAlertRow>(r =>
            {
                if (r == null || !Confirm(Loc.F("Secure.Secrets.BlockConfirm", r.Program))) return;
                SecretsDecision("block", r);
            });
            vm.AllowCommand = new DelegateCommand<SecretsAlertRow>(r => { if (r != null) SecretsDecision("allow", r); });

            vm.ScanCommand = new DelegateCommand(() =>
            {
                // These run on the UI thread before the background scan starts, so old results
                // vanish and the busy state shows at once.
                vm.Scanning = true;
                vm.ScanText = Loc.T("Secure.Secrets.Scanning");
                vm.Found.Clear();
                Task.Run(() =>
                {
                    List<FoundSecret> found;
                    // Scans the whole user profile with no way to cancel. A failing scan is logged
                    // and treated as finding nothing, so the screen still leaves the scanning
                    // state and reports "none".
                    try { found = SecretsScanner.Scan(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), CancellationToken.None); }
                    catch (Exception ex) { Log("[secrets] file check", ex); found = new List<FoundSecret>(); }
                    Run(() =>
                    {
                        vm.Scanning = false;
                        vm.ScanText = found.Count == 0 ? Loc.T("Secure.Secrets.ScanNone") : Loc.P("Secure.Secrets.ScanFound", found.Count);
                        // The headline counts every find, but at most 200 rows are listed.
                        foreach (var f in found.Take(200))
                            vm.Found.Add(new SecretFileRow
                            {
                                File = Path.GetFileName(f.Path),
                                Path = f.Path,
                                Masked = f.Masked,
                                Detail = Loc.F("Secure.Secrets.ScanRow", f.Line, Loc.T("Secure.Secrets.Found." + Cap(f.Kind)))
                            });
                    });
                });
            });

            vm.ShowFileCommand = new DelegateCommand<SecretFileRow>(r =>
            {
                // A file deleted since the scan is silently ignored.
                if (r == null || !File.Exists(r.Path)) return;
                // Opens Explorer with the file selected; the path is quoted so spaces survive. The
                // using block only releases the Process handle.
                try { using (Process.Start("explorer.exe", "/select,\"" + r.Path + "\"")) { } }
                catch (Exception ex) { Log("[secrets] show file", ex); }
            });
            return vm;
        }

        private void SecretsDecision(string action, SecretsAlertRow r)
        {
            Task.Run(() =>
            {
                string err;
                // This call blocks, which is why it runs on Task.Run. A null result means failure,
                // with the reason in err.
                var res = ProFeaturesViaService.Ask(SecretsKey, action, r.Id, out err);
                // Only the service ever reports what actually got cut.
                Run(() =>
                {
                    // An empty result from a block means the service stopped the program but
                    // reported nothing as cut, which gives the "stopped only" message. Allowing
                    // shows no message.
                    if (res == null) Tell(Loc.F("Secure.NetMon.Failed", err));
                    else if (action == "block")
                        Tell(string.IsNullOrEmpty(res)
                            ? Loc.F("Secure.Secrets.StoppedOnly", r.Program)
                            : Loc.F("Secure.Secrets.BlockedDone", r.Program));
                    // Runs after every outcome, failure included, so the alert rows come back from
                    // the log with the service's decision.
                    Refresh();
                });
            });
        }

        // ---- Game Report: what the session said, what to do about it --------

        private object BuildGameReport()
        {
            var vm = new GameReportViewModel { IsPro = IsPro, BackCommand = BackCommand, GetProCommand = GetProFor(GameReportKey) };
            if (!IsPro) return vm;

            // Read straight from the shared file - the service writes it, the app shows it.
            var all = GameReportHost.LoadAll();
            string why;
            // Asks the service whether a session is being recorded. A null or empty answer shows
            // the plain empty text; otherwise the answer goes into the recording message.
            var rec = ProFeaturesViaService.Ask("game", "status", null, out why);
            vm.EmptyText = string.IsNullOrEmpty(rec) ? Loc.T("Optimize.Game.Empty")
                                                     : Loc.F("Optimize.Game.Recording", rec);

            // Uses the session picked from the history via _gameShown; if that id is gone or
            // unset, it falls back to the first session in the file.
            var s = all.FirstOrDefault(x => x.Id == _gameShown) ?? all.FirstOrDefault();
            if (s != null)
            {
                vm.HasReport = true;
                vm.Game = s.Game;
                // Minutes are rounded to whole numbers, so 47.6 shows as 48; the FPS figures below
                // are rounded the same way.
                vm.Played = Loc.F("Optimize.Game.Played",
                    Loc.DateTimeShort(s.StartUtc.ToLocalTime()), Loc.N((long)Math.Round(s.Minutes)));
                vm.AvgFps = Loc.N((long)Math.Round(s.AverageFps));
                vm.Lows = Loc.N((long)Math.Round(s.OnePercentLowFps));
                vm.Stutters = Loc.N(s.Stutters);
                // A maximum of zero or less means no reading, so the temperature is hidden.
                vm.GpuTemp = s.MaxGpuTemp > 0 ? Loc.N((long)Math.Round(s.MaxGpuTemp)) + "°C" : null;
                vm.SetChart(s.FpsTimeline);

                var gm = new ModesService();
                // Read once per build, so turning Game Mode on from a fix only changes the
                // suggested fixes after the next refresh.
                bool gameAuto = gm.LoadOptions().GameAuto;
                foreach (var c in s.Causes)
                {
                    var at = Loc.Time(c.At);
                    string text;
                    // An unrecognised cause kind hits continue, which skips to the next cause, so
                    // it never appears with a blank text.
                    switch (c.Kind)
                    {
                        case "program-cpu": text = Loc.F("Optimize.Game.Cause.ProgramCpu", c.Program, c.Value, at, c.FpsDuring); break;
                        case "program-disk": text = Loc.F("Optimize.Game.Cause.ProgramDisk", c.Program, c.Value, at, c.FpsDuring); break;
                        case "gpu-heat": text = Loc.F("Optimize.Game.Cause.GpuHeat", c.Value, c.Minutes); break;
                        case "cpu-limit": text = Loc.F("Optimize.Game.Cause.CpuLimit", c.Value, c.Minutes); break;
                        case "memory": text = Loc.F("Optimize.Game.Cause.Memory", c.Value, at, c.FpsDuring); break;
                        default: continue;
                    }
                    // With Game Mode already on, what is left to do is the background apps.
                    var fix = c.Fix == "sleep" && gameAuto ? "background" : c.Fix;
                    // Named, not a translated string used as the id - English never moves.
                    vm.Causes.Add(new GameCauseRow { Text = text, Fix = fix, FixText = Loc.T("Optimize.Game.Fix." + Cap(fix)) });
                }

                // Only shown when sessions exist both with and without the GameModeOn flag, so
                // neither average is taken over an empty set.
                var off = all.Where(x => !x.GameModeOn).ToList();
                var on = all.Where(x => x.GameModeOn).ToList();
                if (off.Count > 0 && on.Count > 0)
                    vm.ModeEffect = Loc.F("Optimize.Game.ModeEffect", Loc.N((long)Math.Round(off.Average(x => x.AverageFps))),
                        off.Count, Loc.N((long)Math.Round(on.Average(x => x.AverageFps))), on.Count);

                // Tells the service the session was viewed, at most once per session. The answer
                // is ignored.
                if (!s.Seen) ProFeaturesViaService.Ask("game", "seen", s.Id, out why);
            }

            // The shown session is left out of the history. The s == null check only matters when
            // the file is empty, and then nothing is listed.
            foreach (var past in all.Where(x => s == null || x.Id != s.Id).Take(20))
                vm.History.Add(new GameHistoryRow
                {
                    Id = past.Id,
                    Game = past.Game,
                    When = Loc.MonthDay(past.StartUtc.ToLocalTime()),
                    Detail = Loc.F("Optimize.Game.HistoryRow", Loc.N((long)Math.Round(past.AverageFps)),
                        Loc.N((long)Math.Round(past.OnePercentLowFps)), past.Stutters)
                });

            // Refresh rebuilds this screen, and the _gameShown lookup above then picks the chosen
            // session.
            vm.ShowCommand = new DelegateCommand<GameHistoryRow>(h => { if (h != null) { _gameShown = h.Id; Refresh(); } });
            vm.FixCommand = new DelegateCommand<GameCauseRow>(c =>
            {
                if (c == null) return;
                // Fix keys other than the four handled here do nothing.
                switch (c.Fix)
                {
                    case "heat":
                        vm.Tip = Loc.T("Optimize.Game.HeatTip"); return;
                    // Opens the background apps list.
                    case "background":
                        Go("bgapps", true); return;
                    case "sleep":
                    case "modes":
                        // Sleeping services behind the game is Game Mode's job - one switch is enough.
                        try
                        {
                            var modes = new ModesService();
                            var o = modes.LoadOptions();
                            o.GameAuto = true;
                            modes.SaveOptions(o);
                            // The tip is only set after the options are saved; if saving throws,
                            // the error is logged and no tip appears.
                            vm.Tip = Loc.T("Optimize.Game.GameModeOn");
                        }
                        catch (Exception ex) { Log("[game] game mode on", ex); }
                        return;
                }
            });
            // The card itself, as a picture of what the screen says - big and sharp enough to post.
            vm.SaveImageCommand = new DelegateCommand<FrameworkElement>(card =>
            {
                if (card == null) return;
                try
                {
                    // Twice the size at 192 dpi: a 400×300 card renders to an 800×600 PNG.
                    const double scale = 2; // sharp enough to post
                    var bmp = new RenderTargetBitmap((int)(card.ActualWidth * scale), (int)(card.ActualHeight * scale),
                        96 * scale, 96 * scale, System.Windows.Media.PixelFormats.Pbgra32);
                    bmp.Render(card);
                    // The name has minute precision, so a second save within the same minute
                    // replaces the first file, since File.Create overwrites.
                    var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                        "DraleRel Game Report " + DateTime.Now.ToString("yyyy-MM-dd HHmm") + ".png");
                    var enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(bmp));
                    using (var stream = File.Create(path)) enc.Save(stream);
                    // And on the clipboard, so it can be pasted straight onto chat.
                    try { Clipboard.SetImage(bmp); } catch (Exception) { }
                    // Only reached if the file was written; any failure before this is logged and
                    // nothing is shown to the user.
                    Tell(Loc.F("Optimize.Game.Saved", path));
                }
                catch (Exception ex) { Log("[game] save image", ex); }
            });
            return vm;
        }

        private object BuildRepair()
        {
            // While a repair runs, the live view model is returned, so leaving and coming back
            // shows current progress instead of a fresh plan.
            if (_repairRunning && _repairLive != null) return _repairLive;
            var vm = new RepairViewModel { BackCommand = BackCommand };
            foreach (var step in WindowsRepairService.NewPlan())
                vm.Checks.Add(new RepairCheck { Name = step.Name, Status = Loc.T("Tuneup.Repair.Status.Waiting"), State = "waiting" });

            var now = DateTime.Now;
            // All groups and their details are computed against the same timestamp, so relative
            // times agree across rows.
            var groups = CrashGroups.Group(WindowsRepairService.GetRecentCrashes(90, 500), now, CrashGroups.NameFromFile);
            foreach (var g in groups)
            {
                var d = CrashGroups.Detail(g, now);
                vm.Crashes.Add(new CrashRow
                {
                    Data = g,
                    Title = CrashTitle(g),
                    Detail = g.Fix == CrashFix.TryRepair ? Loc.F("Tuneup.Repair.Crash.DriverDetail", d) : d,
                    Action = g.Button,
                    IsDriver = g.Fix == CrashFix.TryRepair
                });
            }
            if (groups.Count == 0) vm.CrashesNote = Loc.T("Tuneup.Repair.NoCrashes");

            // Reads vm.RepairCommand when clicked. That command is assigned further down, so it is
            // set by the time a row button can be pressed.
            vm.CrashActionCommand = new DelegateCommand<CrashRow>(r =>
            {
                var g = r?.Data as CrashGroup;
                if (g == null) return;
                switch (g.Fix)
                {
                    // No single repair exists - find the driver via the scan.
                    case CrashFix.TryRepair:
                        StartScan(new HashSet<string> { "drivers" });
                        return;
                    case CrashFix.AllClear:
                        // Goes through the repair command, so its confirmation and admin check
                        // still apply.
                        vm.RepairCommand?.Execute(null);
                        return;
                    case CrashFix.RepairApp:
                        RepairProgram(g);
                        return;
                    default:
                        return;
                }
            });

            vm.RepairCommand = new DelegateCommand(() =>
            {
                if (!Confirm(Loc.T("Tuneup.Repair.Confirm"))) return;
                // If admin rights are missing and the user declines a restart, this returns false
                // and the repair does not start.
                if (!AdminOrRestart("Options.Admin.Repair", "repair", "Windows Repair")) return;
                var repairService = new WindowsRepairService(Get<ILog>());
                // Set before the run starts, so a screen rebuilt during the first progress
                // callback already returns the live view model.
                _repairRunning = true;
                repairService.RunAsync(steps => Run(() =>
                {
                    // Each progress report builds a new view model. It shares the crash list and
                    // crash command, and its repair button does nothing, so a second repair can't
                    // start from the live screen.
                    var vm2 = new RepairViewModel { BackCommand = BackCommand, RepairCommand = new DelegateCommand(() => { }), Crashes = vm.Crashes, CrashesNote = vm.CrashesNote, CrashActionCommand = vm.CrashActionCommand };
                    foreach (var s in steps)
                        vm2.Checks.Add(new RepairCheck
                        {
                            Name = s.Name,
                            Status = s.State == RepairStepState.Running ? Loc.T("Tuneup.Repair.Status.Running") : s.State == RepairStepState.Waiting ? Loc.T("Tuneup.Repair.Status.Waiting") : Loc.F("Tuneup.Repair.Status.Done", s.Result),
                            State = s.State == RepairStepState.Running ? "running" : s.State == RepairStepState.Waiting ? "waiting" : "done"
                        });
                    _repairLive = vm2;
                    // Swapped in only if the repair screen is the one showing; otherwise
                    // _repairLive holds it until BuildRepair is called.
                    if (Current?.Key == "repair") Current = new ScreenHolder { Key = "repair", Screen = vm2 };
                }), CancellationToken.None).ContinueWith(t =>
                {
                    // Only a run that completed, not one that faulted or was cancelled, counts as
                    // the last repair.
                    if (t.Status == TaskStatus.RanToCompletion) TuneupStatus.MarkRepair(DateTime.UtcNow);
                    // Cleared on every outcome, so the next visit builds a fresh plan.
                    Run(() => _repairRunning = false);
                });
            });
            return vm;
        }

        /// <summary>
        /// First line of a crash row, by the kind of crash it was.
        /// </summary>
        private static string CrashTitle(CrashGroup g)
        {
            // A group with no newest entry has a null kind and gets the "stopped working" title.
            var kind = g.Newest?.Kind;
            if (kind == "Blue screen") return g.Name;
            if (kind == "Unexpected shutdown") return Loc.T("Tuneup.Repair.Crash.Shutdown");
            if (kind == "Explorer restarted") return Loc.T("Tuneup.Repair.Crash.ExplorerRestarted");
            return Loc.F(kind == "App stopped responding" ? "Tuneup.Repair.Crash.StoppedResponding" : "Tuneup.Repair.Crash.StoppedWorking", g.Name);
        }

        /// <summary>
        /// Repairs one program — Windows settings for a store app, the program's own repair where it has one,
        /// the Uninstaller where it does not.
        /// </summary>
        private void RepairProgram(CrashGroup g)
        {
            // A store app is repaired in one click from Windows settings.
            var family = CrashGroups.StorePackageFamily(g.ExePath);
            // Store packages never reach the installed-app lookup.
            if (family != null) { OpenUrl("ms-settings:appsfeatures-app?" + family); return; }

            Task.Run(() =>
            {
                var svc = Get<IUninstallerService>();
                // Without an uninstaller service the list is empty and the program is reported as
                // not installed. Unnamed entries are removed first, so the index returned below
                // refers to this filtered list.
                var apps = svc == null ? new List<InstalledAppModel>() : svc.GetInstalledApps().Where(a => !string.IsNullOrEmpty(a.Name)).ToList();
                var i = CrashGroups.MatchInstalled(g.ExePath, g.Name,
                    apps.Select(a => Tuple.Create(a.InstallLocation, a.IconPath, a.Name)).ToList());
                // A negative index means no installed app matched.
                return i >= 0 ? apps[i] : null;
            }).ContinueWith(t => Run(() =>
            {
                // A failed lookup is treated like no match.
                var app = t.IsFaulted ? null : t.Result;
                if (app == null) { Tell(Loc.F("Tuneup.Repair.NotInstalled", g.Name)); return; }

                // Repair first, because this screen found a crash, not a leftover.
                var o = app.CanModify ? app.ModifyInfo : app.CanRepair ? app.RepairInfo : null;
                // Modify wins over repair. Apps with neither, or with no executable path, go
                // straight to the uninstaller.
                if (o != null && !string.IsNullOrEmpty(o.UninstallExePath))
                {
                    // Declining ends here, without falling back to the uninstaller.
                    if (!Confirm(Loc.F("Tuneup.Repair.OpenOwnRepair", app.Name))) return;
                    // If the program's own repair fails to launch, the error is logged and the
                    // code falls through to the uninstaller.
                    try { Process.Start(new ProcessStartInfo(o.UninstallExePath, o.UninstallParams ?? "") { UseShellExecute = true }); return; }
                    catch (Exception ex) { Log("repair program", ex); }
                }
                // Pre-fills the uninstaller search so the matched app shows first.
                _uninstallerSearch = app.Name;
                Go("uninstaller", true);
            }));
        }

        /// <summary>
        /// Maps health levels to the style names the cards use; None and any other value give null.
        /// </summary>
        private static string LevelOf(HealthLevel l)
        {
            switch (l)
            {
                case HealthLevel.Bad: return "bad";
                case HealthLevel.Warn: return "warn";
                case HealthLevel.Good: return "good";
            }
            return null;
        }

        private static void SetPill(PcCard c, HealthResult r)
        {
            c.Level = LevelOf(r.Level);
            // A level of None clears the pill, even if the result carries pill text.
            c.Pill = r.Level == HealthLevel.None ? null : r.Pill;
        }

        private static FixButton Btn(string key, Action a, bool ghost = false)
        {
            return new FixButton { Text = Loc.T(key), Command = new DelegateCommand(a), Ghost = ghost };
        }

        private static string MediumDate(DateTime d)
        {
            return Loc.F("Tuneup.Format.Date", d);
        }

        private static string Pct(double v)
        {
            return Loc.F("Tuneup.Format.Percent", v);
        }

        private static bool IsJudgedLine(string l)
        {
            // Compares against the text in the current language, so it only matches lines that
            // were built with the same language.
            return l == Loc.T("Tuneup.MyPc.Cpu.Judged") || l == Loc.T("Tuneup.MyPc.Mem.Judged");
        }
    }
}
