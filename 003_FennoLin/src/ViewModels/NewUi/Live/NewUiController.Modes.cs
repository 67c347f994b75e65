/*
 * Builds a mode's own page and wires its controls to the modes service. BuildModeDetail fills the
 * view model at once from saved options and the mode's card, then plans the mode on a low-priority
 * worker and applies rows, stats, list and facts through Run, unless _navGen has moved on by then.
 * Switching the mode, changing keep lists or saving auto options goes through one shared
 * ModesService and then RefreshIf on the page's screen key, which rebuilds the page. SwitchMode
 * leaves its outcome in _modeResult for the rebuilt page to show once as a banner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Microsoft.Win32;
using Prism.Commands;
using Services;
using Services.BackgroundApps;
using Services.GameReport;
using Services.Localization;
using Services.Modes;
using FennoLin.ViewModels.NewUi.Screens;

namespace FennoLin.ViewModels.NewUi.Live
{
    // Opening one mode's page, and switching it on or off from there.
    public partial class NewUiController
    {
        /// <summary>A mode's own page. An unknown key falls back to the list of modes.</summary>
        private object BuildModeDetail(string key)
        {
            // ModeOf turns the screen key into a Mode; anything it does not know comes back as
            // None.
            Mode mode = ModeOf(key);
            if (mode == Mode.None) return BuildModes();
            // One service instance, captured by every handler and the worker below, serves the
            // whole life of this page.
            ModesService svc = new ModesService();
            // The same ordered list the tools card shows, so this page's name, icon and
            // subtitle are the mode's own.
            ModeCard card = ModesViewModel.CreateSample(IsPro).Modes.First(m => m.Key == key);
            // Read once here for the starting values only; the save handlers below load options
            // again, so they write over whatever is stored at that moment rather than this early
            // copy.
            ModeOptions opts = svc.LoadOptions();
            ModeDetailViewModel vm = new ModeDetailViewModel
            {
                Key = key,
                Name = card.Name,
                Subtitle = card.Subtitle,
                Icon = card.Icon,
                Color = card.Color,
                Tint = card.Tint,
                BackCommand = BackCommand,
                On = ModesService.ActiveMode == mode,
                AutoText = card.AutoText,
                ManualNote = card.ManualNote,
                OnPcSub = Loc.T("Optimize.Modes.Detail.OnPc.Sub"),
                StatNote = Loc.T(mode == Mode.Game ? "Optimize.Modes.Detail.Stat.Note.Game"
                    : mode == Mode.Focus ? "Optimize.Modes.Detail.Stat.Note.Focus"
                    : "Optimize.Modes.Detail.Stat.Note.Battery"),
                KeepSub = Loc.F("Optimize.Modes.Detail.Keep.Sub", card.Name),
                RestoreText = Loc.F("Optimize.Modes.Detail.Restore", card.Name)
            };
            // Game and Focus get a longer subtitle here than a tools-card row has room for.
            if (mode == Mode.Game) vm.Subtitle = Loc.T("Optimize.Modes.Detail.Subtitle.Game");
            else if (mode == Mode.Focus) vm.Subtitle = Loc.T("Optimize.Modes.Detail.Subtitle.Focus");
            // The banner from just switching this mode on names what happened, instead
            // of going back to the page's own sentence.
            if (_modeResult != null && _modeResult.Item1 == mode) vm.Result = _modeResult.Item2;
            // Cleared whether or not it matched, so a banner is shown on the next build of this
            // page and never again after that.
            _modeResult = null;
            // A desktop has no battery at all: the battery mode's switch says so and stays off.
            if (mode == Mode.Battery && !svc.BatteryModeAvailable)
            {
                // Runs after the Game and Focus subtitle overrides above, so for Battery this
                // sentence is the last word.
                vm.Subtitle = Loc.T("Tools.Modes.NoBattery");
                vm.CanSwitch = false;
            }
            // Only Battery and Game have an auto option: Battery reads BatteryAuto, Game reads
            // GameAuto, and Focus is always false.
            vm.Auto = mode == Mode.Battery ? opts.BatteryAuto
                : mode == Mode.Game && opts.GameAuto;
            if (mode == Mode.Battery)
            {
                vm.ShowLevel = true;
                foreach (int pc in ModeDetailViewModel.LevelValues) vm.Levels.Add(Loc.F("Tools.Format.Percent", pc));
                // Picks the index of the listed value nearest the saved BatteryLevel; on a tie the
                // earlier value wins, because OrderBy keeps the original order of equal keys.
                vm.LevelIndex = Math.Max(0, Array.IndexOf(ModeDetailViewModel.LevelValues,
                    ModeDetailViewModel.LevelValues.OrderBy(v => Math.Abs(v - opts.BatteryLevel)).First()));
            }
            foreach (string path in opts.KeepRunning)
            {
                // Entry and Path are both the stored string, and RemoveKeepCommand hands Entry
                // back to RemoveKeep unchanged so the service can match it.
                vm.KeepRunning.Add(new KeepRow { Entry = path, Path = path, Name = KeepName(path) });
            }

            // The page's screen key, so a change from here can come back and redraw it.
            string screenKey = ModeKeyPrefix + key;
            vm.RemoveKeepCommand = new DelegateCommand<KeepRow>(r =>
            {
                // A null row from the binding does nothing.
                if (r == null) return;
                svc.RemoveKeep(r.Entry);
                RefreshIf(screenKey);
            });
            vm.AddKeepCommand = new DelegateCommand(() =>
            {
                var dialog = new OpenFileDialog
                {
                    Title = Loc.T("Tools.Modes.Keep.Choose"),
                    CheckFileExists = true,
                    Filter = Loc.T("Tools.Modes.Keep.Filter") + "|*.exe"
                };
                // Cancelling the dialog leaves the keep list and the page untouched.
                if (dialog.ShowDialog() != true) return;
                svc.AddKeep(dialog.FileName);
                RefreshIf(screenKey);
            });
            vm.PropertyChanged += (s, e) =>
            {
                // Setting On from the switch starts the change itself; the page is redrawn once
                // SwitchMode finishes.
                if (e.PropertyName == "On") SwitchMode(svc, mode, vm.On, screenKey);
                else if (e.PropertyName == "Auto" && vm.HasAuto)
                {
                    ModeOptions o = svc.LoadOptions();
                    if (mode == Mode.Battery) o.BatteryAuto = vm.Auto; else o.GameAuto = vm.Auto;
                    svc.SaveOptions(o);
                }
                else if (e.PropertyName == "LevelIndex" && vm.LevelIndex >= 0
                    && vm.LevelIndex < ModeDetailViewModel.LevelValues.Length)
                {
                    ModeOptions o = svc.LoadOptions();
                    o.BatteryAutoPercent = ModeDetailViewModel.LevelValues[vm.LevelIndex];
                    svc.SaveOptions(o);
                }
            };
            // The game report link appears only while its feature flag is on; non-Pro users see it
            // marked as free.
            if (mode == Mode.Game && FeatureFlags.IsOn(GameReportKey))
            {
                vm.ShowGameReport = true;
                vm.GameReportIsFree = !IsPro;
                vm.OpenGameReportCommand = new DelegateCommand(() => Go(GameReportKey, true));
            }

            // Snapshot of the navigation counter, checked again before the results are applied.
            int gen = _navGen;
            RunLow(System.Threading.ThreadPriority.BelowNormal, () =>
            {
                // Decided fresh rather than read off the page's own rows, which blend the
                // kept-everywhere list with this mode's and so no longer say which list a
                // row is on.
                var facts = new List<ModeFact>();
                List<ModeAppRow> rows = null;
                List<ModeAppRow> list = null;
                string listTitle = null;
                string[] stats = null;
                try
                {
                    // Plans from what is already scanned, so the page draws at once; the
                    // CPU figure still needs its second look, which the plan then gets
                    // again with the numbers filled in.
                    List<ModePlanItem> plan = Services.TrustRating.TrustRatingService.CachedOnly(() => svc.PlanAll(mode));
                    // The wait happens on the low-priority worker, so the page stays responsive
                    // while the CPU figures catch up; if RefreshCpu throws, the plan keeps the
                    // figures it already had.
                    System.Threading.Thread.Sleep(1500);
                    try { svc.RefreshCpu(plan); } catch (Exception) { }
                    ModeOptions opts2 = svc.LoadOptions();
                    // Despite its name, this local ends up holding this mode's own list from
                    // KeepFor, or an empty list when KeepFor is missing or has no entry for the
                    // mode; it is passed to ModeRows as its thisMode argument.
                    List<string> thisMode;
                    List<string> everywhere = opts2.KeepFor != null
                        && opts2.KeepFor.TryGetValue(ModeOptions.Key(mode), out thisMode) && thisMode != null
                            ? thisMode : new List<string>();
                    // Argument order matters: KeepRunning fills ModeRows' everywhere parameter and
                    // this mode's list fills thisMode.
                    rows = ModeRows(plan, mode, opts2.KeepRunning, everywhere, svc, screenKey);
                    stats = ModeStats(plan, mode);
                    if (mode == Mode.Focus)
                    {
                        listTitle = Loc.T("Optimize.Modes.Detail.Focus.Keeps");
                        // Focus lists apps its rules kept on purpose (reason "kept", no action)
                        // that are not background apps and whose kind FocusKeeps accepts.
                        list = plan.Where(i => i.Action == ModeAction.None && i.Reason == "kept"
                            && i.Kind != AppKind.Background && ModeRules.FocusKeeps(i.Kind))
                            .Select(i => new ModeAppRow
                            {
                                Name = AppName(i), Path = i.Candidate.ExePath,
                                Memory = ToolsMemory(i.Candidate.App?.MemoryMB ?? 0)
                            }).ToList();
                        if (list.Count == 0) facts.Add(new ModeFact { Text = Loc.T("Optimize.Modes.Detail.Focus.NoTools") });
                    }
                    if (mode == Mode.Battery)
                    {
                        listTitle = Loc.T("Optimize.Modes.Detail.Battery.TopCpu");
                        // Battery lists at most five apps using 0.5% CPU or more, highest first.
                        list = plan.Where(i => i.Candidate.App != null && i.Candidate.App.CpuPercent >= 0.5f)
                            .OrderByDescending(i => i.Candidate.App.CpuPercent).Take(5)
                            .Select(i => new ModeAppRow
                            {
                                Name = AppName(i), Path = i.Candidate.ExePath,
                                Cpu = Cpu(i.Candidate.App.CpuPercent)
                            }).ToList();
                    }
                }
                catch (Exception ex) { Log("[modes] page", ex); }
                // In its own try, so facts still show when planning failed, added after any
                // no-tools note from the Focus branch.
                try { facts.AddRange(ModeFacts(mode, svc)); }
                catch (Exception ex) { Log("[modes] facts", ex); }
                Run(() =>
                {
                    // The user has navigated since this page was built, so these results belong to
                    // a page no longer shown.
                    if (_navGen != gen) return;
                    vm.Loading = false;
                    vm.Apps = rows ?? new List<ModeAppRow>();
                    if (stats != null)
                    {
                        vm.StatSleep = stats[0]; vm.StatSleepLabel = stats[1];
                        vm.StatCpu = stats[2]; vm.StatCpuLabel = stats[3];
                        vm.StatClose = stats[4]; vm.StatCloseLabel = stats[5];
                    }
                    // Compared as text against the localized zero, so HasClose is false both when
                    // stats failed and when no copies would close.
                    vm.HasClose = stats != null && stats[4] != Loc.N(0);
                    // The per-app column only shows when the rows differ in it.
                    vm.ShowWhat = vm.Apps.Select(r => r.What).Distinct().Count() > 1;
                    vm.SectionTitle = Loc.T(mode == Mode.Game ? "Optimize.Modes.Detail.Game.Title"
                        : mode == Mode.Focus ? "Optimize.Modes.Detail.Focus.Title"
                        : "Optimize.Modes.Detail.Battery.Title");
                    vm.ListTitle = listTitle;
                    vm.List = list ?? new List<ModeAppRow>();
                    vm.Facts = facts;
                });
            });
            return vm;
        }

        /// <summary>Switches the mode on or off off the ui thread, then redraws the
        /// page the switch came from.</summary>
        private void SwitchMode(ModesService svc, Mode mode, bool on, string screenKey)
        {
            // The switch runs on the thread pool; _modeResult is written there and read by the
            // rebuilt page after the continuation runs.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    if (on)
                    {
                        // The result line becomes the banner that the rebuilt page shows once.
                        ModeResult r = svc.TurnOn(mode, false);
                        _modeResult = Tuple.Create(mode, ModeResultLine(r));
                        Log("[modes] " + mode + " on: " + r.AppsSlept + " apps asleep, " + r.CopiesClosed
                            + " copies closed (" + string.Join(", ", r.Names) + ")");
                    }
                    else
                    {
                        svc.TurnOff();
                        _modeResult = Tuple.Create(mode, Loc.F("Tools.Modes.Result.Off", ModeName(mode)));
                        Log("[modes] " + mode + " off: everything put back");
                    }
                }
                catch (Exception ex) { Log("modes", ex); }
            }).ContinueWith(_ => Run(() => RefreshIf(screenKey)));
        }

        /// <summary>What a mode's own page calls an app: the display name the scan gave
        /// it, or the process name when there is none.</summary>
        private static string AppName(ModePlanItem i)
        {
            return i.Candidate.App?.Name ?? i.Candidate.ProcessName;
        }

        /// <summary>One decimal place under 10%, whole numbers above: 0.2%, 1.5%, 12%.
        /// Under 0.1% shows as zero.</summary>
        private static string Cpu(float pc)
        {
            // Examples: 0.05 becomes 0%, 0.24 becomes 0.2%, 1.46 becomes 1.5% and 12.6 becomes
            // 13%.
            return pc < 0.1f ? Loc.F("Tools.Format.Percent", 0) : Loc.F("Tools.Format.Percent", Math.Round(pc, pc < 10 ? 1 : 0));
        }

        /// <summary>One row per app the scan touched or kept.</summary>
        private List<ModeAppRow> ModeRows(List<ModePlanItem> plan, Mode mode, List<string> everywhere,
            List<string> thisMode, ModesService svc, string screenKey)
        {
            // Within this method everywhere is the general keep list and thisMode is this mode's
            // own list, as the caller passes them.
            List<ModeAppRow> rows = new List<ModeAppRow>();
            foreach (ModePlanItem item in plan)
            {
                ModeCandidate c = item.Candidate;
                bool keptEverywhere = TouchRules.OnKeepList(everywhere, c.ExePath);
                bool keptHere = TouchRules.OnKeepList(thisMode, c.ExePath);
                bool touched = item.Action != ModeAction.None;
                // Skips apps the mode neither acts on nor keeps, unless the plan marked them
                // already asleep.
                if (!touched && !keptHere && !keptEverywhere && item.Reason != "asleep") continue;
                // A kept app the mode's rules would not act on earns no row: every row
                // should be a decision, not a kept app in general.
                if (!touched && (keptEverywhere || keptHere) && !WouldAct(c, mode)) continue;
                // Copies beyond the first: 3 instances give 2 to close, and 1 or 0 give 0.
                int extra = Math.Max(0, c.Instances - 1);
                // The label picks the first match in this order: kept on either list, already
                // asleep, full close (background apps are only closed, others closed and slept,
                // counted by extra copies), and otherwise sleep.
                string what = keptEverywhere || keptHere ? Loc.T("Optimize.Modes.Detail.What.Kept")
                    : item.Reason == "asleep" ? Loc.T("Optimize.Modes.Detail.What.Asleep")
                    : item.Action == ModeAction.FullClose
                        ? (item.Kind == AppKind.Background ? Loc.P("Optimize.Modes.Detail.What.Close", extra) : Loc.P("Optimize.Modes.Detail.What.CloseSleep", extra))
                    : Loc.T("Optimize.Modes.Detail.What.Sleep");
                ModeAppRow row = new ModeAppRow
                {
                    Data = c,
                    Name = AppName(item),
                    Path = c.ExePath,
                    What = what,
                    Memory = ToolsMemory(c.App?.MemoryMB ?? 0),
                    Cpu = Cpu(c.App?.CpuPercent ?? 0),
                    CanKeep = !string.IsNullOrEmpty(c.ExePath),
                    KeptEverywhere = keptEverywhere,
                    Keep = keptEverywhere || keptHere
                };
                // Only toggles on rows not kept everywhere reach the service; the per-mode keep is
                // saved in the background and the page is not redrawn.
                row.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName != "Keep" || row.KeptEverywhere) return;
                    // Read before starting the task, so the value saved is the one at the moment
                    // of the toggle.
                    bool keep = row.Keep;
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        try { svc.SetKeepFor(mode, c.ExePath, keep); }
                        catch (Exception ex) { Log("modes keep", ex); }
                    });
                };
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>Whether the mode's own rules would make a move of their own for this
        /// candidate, not counting anyone's own keep list.</summary>
        private static bool WouldAct(ModeCandidate c, Mode mode)
        {
            // An empty keep list asks the rules alone; if Decide throws, the candidate counts as
            // not acted on and its kept row is dropped.
            try { return ModeRules.Decide(mode, c, new string[0]).Action != ModeAction.None; }
            catch (Exception) { return false; }
        }

        /// <summary>The mode's three stat cards, each a value and its label: apps put to
        /// sleep, their CPU, and copies closed. While the mode is on it counts what it
        /// put to sleep rather than what the next run would.</summary>
        private static string[] ModeStats(List<ModePlanItem> plan, Mode mode)
        {
            ModeState state = ModesService.State;
            if (state.Active == mode)
            {
                // Distinct names, so several copies of one app put to sleep count once; the CPU
                // card then shows a dash, since nothing is measured for a mode already on.
                int asleep = ((state.SleptNames ?? new List<string>()).Distinct()).Count();
                // The array is read by position on the page: value and label for sleep, CPU and
                // close, in that order.
                return new[] { Loc.N(asleep), Loc.P("Optimize.Modes.Detail.Stat.Asleep", asleep), "–",
                    Loc.T("Optimize.Modes.Detail.Stat.Cpu"),
                    Loc.N(state.ClosedCopies), Loc.P("Optimize.Modes.Detail.Stat.Closed", state.ClosedCopies) };
            }
            List<ModePlanItem> acting = plan.Where(i => i.Action != ModeAction.None).ToList();
            List<ModePlanItem> slept = acting.Where(i => i.Kind != AppKind.Background).ToList();
            // Example: two full-close items with 3 and 1 instances give 2 + 0 = 2 copies closed.
            int closed = acting.Where(i => i.Action == ModeAction.FullClose)
                .Sum(i => Math.Max(0, i.Candidate.Instances - 1));
            // CPU is summed over the non-background apps that would be put to sleep, using 0 for
            // candidates without scan data.
            float cpu = slept.Sum(i => i.Candidate.App?.CpuPercent ?? 0f);
            return new[] { Loc.N(slept.Count), Loc.P("Optimize.Modes.Detail.Stat.Sleep", slept.Count),
                Cpu(cpu), Loc.T("Optimize.Modes.Detail.Stat.Cpu"),
                Loc.N(closed), Loc.P("Optimize.Modes.Detail.Stat.Close", closed) };
        }

        /// <summary>A mode's facts block: what is behind it on this pc.</summary>
        private static List<ModeFact> ModeFacts(Mode mode, ModesService svc)
        {
            List<ModeFact> facts = new List<ModeFact>();
            if (mode == Mode.Game)
            {
                // Latest session by end time; with no sessions saved the page says there is no
                // report yet.
                GameSession last = GameReportHost.LoadAll().OrderByDescending(g => g.EndUtc).FirstOrDefault();
                if (last == null) facts.Add(new ModeFact { Text = Loc.T("Optimize.Modes.Detail.Game.NoReport") });
                else
                {
                    facts.Add(new ModeFact { Text = Loc.F("Optimize.Modes.Detail.Game.Last", last.Game, Loc.Date(last.EndUtc.ToLocalTime())) });
                    // The FPS line is added only when the session recorded an average above zero.
                    if (last.AverageFps > 0)
                        facts.Add(new ModeFact
                        {
                            Text = Loc.F("Optimize.Modes.Detail.Game.Stats", Loc.N((int)Math.Round(last.AverageFps)), Loc.N((int)Math.Round(last.OnePercentLowFps)), Loc.N(last.Stutters))
                        });
                }
                // Game's GPU label comes before the drivers: the card number otherwise
                // reads as part of the last sentence above.
                List<ModeFact> gpu = GraphicsDrivers();
                // The label is added only when there are driver lines to follow it.
                if (gpu.Count > 0) facts.Add(new ModeFact { Text = Loc.T("Optimize.Modes.Detail.Game.GpuLabel"), Label = true });
                facts.AddRange(gpu);
            }
            else if (mode == Mode.Focus)
            {
                // Services ServiceWord does not name are dropped, so the sentence lists only the
                // named ones.
                List<string> svcsPaused = ModesService.ServicesFor(Mode.Focus).Select(ServiceWord).Where(x => x != null).ToList();
                if (svcsPaused.Count > 0) facts.Add(new ModeFact { Text = Loc.F("Optimize.Modes.Detail.Focus.Pauses", JoinList(svcsPaused)) });
                facts.Add(new ModeFact { Text = Loc.T("Optimize.Modes.Detail.Focus.NoRestart") });
            }
            else if (mode == Mode.Battery)
            {
                if (!svc.BatteryModeAvailable)
                {
                    facts.Add(new ModeFact { Text = Loc.T("Optimize.Modes.Detail.Battery.None") });
                    // Without a battery the power status is not read; only the no-battery line is
                    // shown.
                    return facts;
                }
                System.Windows.Forms.PowerStatus p = System.Windows.Forms.SystemInformation.PowerStatus;
                // BatteryLifePercent runs from 0 to 1, so 0.834 becomes 83%.
                string pct = Loc.F("Tools.Format.Percent", (int)Math.Round(p.BatteryLifePercent * 100));
                bool plugged = p.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Online;
                // Seconds left; the charge-only wording is used when this is not positive, and
                // being plugged in takes precedence over both.
                int left = p.BatteryLifeRemaining;
                facts.Add(new ModeFact
                {
                    Text = plugged ? Loc.F("Optimize.Modes.Detail.Battery.Plugged", pct)
                        : left > 0 ? Loc.F("Optimize.Modes.Detail.Battery.Charge", pct, Duration(left))
                        : Loc.F("Optimize.Modes.Detail.Battery.ChargeOnly", pct)
                });
                Tuple<int, int> health = BatteryHealth();
                // Each figure is shown only when above zero; health under 60% is marked as a
                // warning.
                if (health.Item1 > 0) facts.Add(new ModeFact { Text = Loc.F("Optimize.Modes.Detail.Battery.Health", Loc.F("Tools.Format.Percent", health.Item1)), Warn = health.Item1 < 60 });
                if (health.Item2 > 0) facts.Add(new ModeFact { Text = Loc.P("Optimize.Modes.Detail.Battery.Cycles", health.Item2) });
            }
            return facts;
        }

        /// <summary>Joins names into one phrase: one alone, two as a pair, more with
        /// commas and the last one joined on.</summary>
        private static string JoinList(List<string> items)
        {
            if (items.Count == 0) return "";
            if (items.Count == 1) return items[0];
            if (items.Count == 2) return Loc.F("Optimize.Modes.Detail.List.Two", items[0], items[1]);
            // Example: a, b and c become "a, b" plus "c" in the Last format; an empty list yields
            // an empty string.
            return Loc.F("Optimize.Modes.Detail.List.Last",
                string.Join(", ", items.Take(items.Count - 1)), items[items.Count - 1]);
        }

        /// <summary>How a paused background service is named on the page, or null for a
        /// service the page does not name.</summary>
        private static string ServiceWord(string service)
        {
            // Only these four Windows service names get a word on the page; any other name gives
            // null.
            switch (service)
            {
                case "wuauserv": return Loc.T("Optimize.Modes.Detail.Svc.WindowsUpdate");
                case "BITS": return Loc.T("Optimize.Modes.Detail.Svc.Bits");
                case "DoSvc": return Loc.T("Optimize.Modes.Detail.Svc.DeliveryOptimization");
                case "InstallService": return Loc.T("Optimize.Modes.Detail.Svc.Store");
                default: return null;
            }
        }

        /// <summary>
        /// Turns seconds into hours and minutes, dropping leftover seconds: 5400 gives 1 h 30 min,
        /// 2700 gives 45 min, and anything under 60 gives 0 minutes.
        /// </summary>
        private static string Duration(int seconds)
        {
            int h = seconds / 3600, m = (seconds % 3600) / 60;
            return h > 0 ? Loc.F("Optimize.Modes.Detail.Battery.HoursMinutes", h, m) : Loc.F("Optimize.Modes.Detail.Battery.Minutes", m);
        }
    }
}
