/*
 * Builds the power-mode screen's data: mode cards with their on, auto and result state, a
 * keep-running list, and a memory table that a low-priority background read fills in later. It
 * also reads graphics adapters and battery wear through WMI, and formats the card text lines. A
 * watcher on the main window releases the interface after ten seconds minimized or hidden while a
 * mode is on. The release drops cached screen data and forces collections. `_navGen` and the
 * current screen reference are shared with navigation, so a late background result never lands on
 * a screen that has since been replaced.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Windows.Threading;
using Prism.Commands;
using Prism.Mvvm;
using Services.Localization;
using Services.Modes;
using FennoLin.Interfaces.ViewModels;
using FennoLin.ViewModels.NewUi.Screens;

namespace FennoLin.ViewModels.NewUi.Live
{
    public partial class NewUiController : BindableBase
    {
        /// <summary>
        /// Display adapters that are really there, straight from WMI, one per name: non-Intel first, Intel last, and only
        /// two cards.
        /// </summary>
        private static List<ModeFact> GraphicsDrivers()
        {
            // Item1 is a sort rank: 0 sorts before 1, and OrderBy is stable, so WMI order is kept
            // within each rank.
            List<Tuple<int, ModeFact>> found = new List<Tuple<int, ModeFact>>();
            // Case-insensitive, so two adapters reported under the same name differing only in
            // case still count once.
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (ManagementObjectSearcher pc = new ManagementObjectSearcher(
                    "SELECT Name, DriverVersion, DriverDate, PNPDeviceID FROM Win32_VideoController"))
                {
                    // Caps each WMI query at five seconds so a stalled provider cannot hang the
                    // caller indefinitely.
                    pc.Options.Timeout = TimeSpan.FromSeconds(5);
                    foreach (ManagementObject gpu in pc.Get())
                    {
                        using (gpu)
                        {
                            string name = (gpu["Name"] as string ?? "").Trim();
                            string version = (gpu["DriverVersion"] as string ?? "").Trim();

                            // A display adapter has a PCI id; virtual and tunnel adapters do not. Basic Display Adapter is
                            // the generic display-only driver Windows falls back to and is never a card to update.
                            string pnp = (gpu["PNPDeviceID"] as string ?? "").Trim();
                            if (name.Length == 0 || version.Length == 0 || !pnp.StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase)) continue;
                            // The name is recorded before the Basic Display test, but both paths
                            // skip the entry, so the order changes nothing.
                            if (!names.Add(name)) continue;
                            if (name.IndexOf("Basic Display", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                            // MinValue stays when the date is missing or unparsable, which fails
                            // the year-2000 test below so only the name is shown.
                            DateTime when = DateTime.MinValue;
                            try
                            {
                                string raw = gpu["DriverDate"] as string;
                                // DriverDate arrives as a DMTF string, so it goes through
                                // ManagementDateTimeConverter rather than DateTime.Parse.
                                if (!string.IsNullOrEmpty(raw)) when = ManagementDateTimeConverter.ToDateTime(raw);
                            }
                            catch (Exception) { }

                            // A PNP id containing VEN_8086 gets rank 1, so those adapters land
                            // after all others.
                            int rank = pnp.IndexOf("VEN_8086", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0;
                            found.Add(Tuple.Create(rank, new ModeFact
                            {
                                Text = when > new DateTime(2000, 1, 1)
                                    ? Loc.F("Optimize.Modes.Detail.Game.GpuDate", name,
                                        Services.DriversUpdater.DriverNames.LongDate(when, Loc.Culture))
                                    : name,
                                Tooltip = Loc.F("Optimize.Modes.Detail.Game.GpuTip", version)
                            }));
                        }
                    }
                }
            }
            catch (Exception) { }
            // If the query throws partway, the adapters collected so far are still returned; with
            // three adapters of rank 0, 0 and 1, only the two rank-0 ones survive Take(2).
            return found.OrderBy(t => t.Item1).Select(t => t.Item2).Take(2).ToList();
        }

        /// <summary>Battery health as a percentage of its designed capacity (0 when unreadable), and the cycle count.</summary>
        private static System.Tuple<int, int> BatteryHealth()
        {
            long full = 0, designed = 0;
            int worstCycles = 0;
            try
            {
                ManagementScope scope = new ManagementScope(@"root\wmi");
                // Returns the property of the first instance that has a non-null value, or 0 when
                // the class is absent, empty or the query fails. Missing data therefore reads as
                // zero.
                Func<string, string, long> read = (cls, prop) =>
                {
                    try
                    {
                        using (ManagementObjectSearcher s = new ManagementObjectSearcher(scope,
                            new ObjectQuery("SELECT " + prop + " FROM " + cls)))
                        {
                            s.Options.Timeout = TimeSpan.FromSeconds(5);
                            foreach (ManagementObject o in s.Get())
                            {
                                using (o)
                                {
                                    object v = o[prop];
                                    if (v != null) return Convert.ToInt64(v);
                                }
                            }
                        }
                    }
                    catch (Exception) { }
                    return 0L;
                };
                full = read("BatteryFullChargedCapacity", "FullChargedCapacity");
                designed = read("BatteryStaticData", "DesignedCapacity");
                // Only the first battery's cycle count is read.
                worstCycles = (int)read("BatteryCycleCount", "CycleCount");
            }
            catch (Exception) { }
            // Example: full 42000 and designed 50000 give 84. A zero on either side gives 0,
            // meaning unreadable.
            int health = full > 0 && designed > 0 ? (int)Math.Round(100.0 * full / designed) : 0;
            // A reading above 110 percent, such as 56000 against 50000 (112), is treated as bogus
            // and becomes 0. Values from 101 to 110 are capped to 100 just below.
            if (health > 110) health = 0;
            return Tuple.Create(Math.Min(health, 100), worstCycles);
        }

        /// <summary>The mode's name in the current language.</summary>
        internal static string ModeName(Services.Modes.Mode m)
        {
            // Any mode other than Focus or Game, Off included, gets the Battery name.
            return Services.Localization.Loc.T(m == Services.Modes.Mode.Focus ? "Optimize.Modes.Focus.Name" : m == Services.Modes.Mode.Game ? "Optimize.Modes.Game.Name" : "Optimize.Modes.Battery.Name");
        }

        /// <summary>
        /// What happened when Mode was switched on, for the card's result line, or null when there is nothing to report.
        /// </summary>
        internal static string ModeResultLine(Services.Modes.ModeResult r)
        {
            // Returns null both for no result and for a switch to Off, so callers can hide the
            // line.
            if (r == null || r.Mode == Services.Modes.Mode.Off) return null;
            string count = Services.Localization.Loc.P("Tools.Modes.AppCount", r.AppsSlept);
            return r.CopiesClosed > 0
                ? Services.Localization.Loc.F("Tools.Modes.Result.OnClosed", ModeName(r.Mode), count, Services.Localization.Loc.P("Tools.BgApps.ExtraCopies", r.CopiesClosed))
                : Services.Localization.Loc.F("Tools.Modes.Result.On", ModeName(r.Mode), count);
        }

        /// <summary>
        /// What is still awake right now, the application's own names, for the card's live line.
        /// </summary>
        internal static string RightNowLine(IList<string> names)
        {
            if (names == null || names.Count == 0) return Loc.T("Tools.Modes.RightNowNone");
            // Example: nine names show the first six joined, then the AndMore text with 3, and the
            // total count of 9.
            string some = string.Join(Loc.T("Tools.Modes.ListSeparator"), names.Take(6));
            if (names.Count > 6) some = Loc.F("Tools.Modes.AndMore", some, names.Count - 6);
            return Loc.F("Tools.Modes.RightNow", some, Loc.P("Tools.Modes.AppCount", names.Count));
        }

        private object BuildModes()
        {
            // This one service instance is captured by every card and keep-list handler below, so
            // they all read and write the same options store.
            ModesService svc = new ModesService();
            ModesViewModel vm = ModesViewModel.CreateSample(IsPro);
            ModeOptions options = svc.LoadOptions();
            Mode active = ModesService.ActiveMode;

            for (int i = 0; i < CardModes.Length; i++)
            {
                ModeCard card = vm.Modes[i];
                Mode mode = CardModes[i];
                // Exactly one card can be on, since each is compared against the single active
                // mode.
                card.On = active == mode;
                card.Auto = mode == Mode.Battery ? options.BatteryAuto : options.GameAuto;
                card.RightNow = Loc.T("Tools.Modes.RightNowChecking");
                // `_modeResult` carries the outcome of the last switch into this rebuild. It is
                // cleared after the loop so the result line appears only once.
                if (_modeResult != null && _modeResult.Item1 == mode) card.Result = _modeResult.Item2;
                if (mode == Mode.Battery && !svc.BatteryModeAvailable) card.Subtitle = Loc.T("Tools.Modes.NoBattery");
                // `card` and `mode` are declared inside the loop body, so each handler captures
                // its own pair rather than the last one.
                card.PropertyChanged += (s, e) => OnModeCardChanged(svc, vm, card, mode, e.PropertyName);
            }
            _modeResult = null;

            vm.OpenModeCommand = new DelegateCommand<string>(id => OpenMode(id));

            foreach (string entry in options.KeepRunning)
                vm.KeepRunning.Add(new KeepRow { Entry = entry, Path = entry, Name = KeepName(entry) });
            vm.KeepEmpty = vm.KeepRunning.Count == 0;
            vm.RemoveKeepCommand = new DelegateCommand<KeepRow>(row =>
            {
                // Reloads the options instead of reusing `options`, so changes saved since this
                // screen was built are not overwritten. Go then rebuilds the screen from the saved
                // list.
                ModeOptions fresh = svc.LoadOptions();
                fresh.KeepRunning.Remove(row.Entry);
                svc.SaveOptions(fresh);
                Go("modes");
            });

            vm.AddKeepCommand = new DelegateCommand(AddToKeep);
            vm.KeepCommand = new DelegateCommand<MemoryRow>(row => AddToKeep(row.Data));

            Services.BackgroundApps.BackgroundAppsService bg = _bgSvc ?? (_bgSvc = new Services.BackgroundApps.BackgroundAppsService());
            vm.MemoryActionCommand = new DelegateCommand<MemoryRow>(MemoryAction);
            var ram = Services.Modes.MemoryReader.Status();
            if (ram != null) FillMemoryTitle(vm, ram);

            // Snapshot of the navigation counter; the dispatched callback compares it to drop
            // results once the user has navigated elsewhere.
            int gen = _navGen;
            RunLow(System.Threading.ThreadPriority.BelowNormal, () =>
            {
                var keep = svc.LoadOptions().KeepRunning;
                List<Services.Modes.MemoryAppRow> memory = Services.Modes.MemoryReader.Rows();

                Dispatch(() =>
                {
                    // Both checks are needed: the counter catches any navigation, and the
                    // reference check catches this screen no longer being the one shown.
                    if (_navGen != gen || !ReferenceEquals(Current?.Screen, vm)) return;

                    if (memory != null)
                    {
                        // The sum is cast to long before multiplying, so 3000 MB becomes
                        // 3,145,728,000 bytes without passing int's limit.
                        vm.MemoryTotal = Loc.F("Tools.Modes.MemoryTotal", FormatBytes((long)memory.Sum(a => a.WorkingSetMB) * 1048576L));
                        // Apps on the keep list are left out, and at most eight of the remaining
                        // rows are shown, in the order Rows returned them.
                        foreach (Services.Modes.MemoryAppRow a in memory.Where(a => !Services.BackgroundApps.TouchRules.OnKeepList(keep, a.ExePath)).Take(8))
                        {
                            vm.Memory.Add(new MemoryRow
                            {
                                Data = a.ExePath,
                                Name = a.Name,
                                Memory = ToolsMemory(a.WorkingSetMB),
                                Processes = Loc.N(a.Processes),
                                Detail = Loc.T("Tools.Modes.Row.Idle"),
                                Action = Loc.T(a.Sleeping ? "Optimize.BgApps.Action.Wake" : "Optimize.BgApps.Action.Sleep"),
                                CanKeep = true,
                                Status = Loc.T(a.Sleeping ? "Optimize.BgApps.Status.Sleeping" : "Optimize.BgApps.Status.Running"),
                                Sleeping = a.Sleeping
                            });
                        }

                        // The empty text is set only after a successful read. A null read just
                        // clears the busy flag, leaving the table blank.
                        if (vm.Memory.Count == 0) vm.MemoryEmpty = Loc.T("Tools.Modes.MemoryEmpty");
                    }
                    vm.MemoryBusy = false;
                });
            });

            vm.ShowGameReport = Services.FeatureFlags.IsOn(GameReportKey);
            vm.GameReportIsFree = !IsPro;
            vm.OpenGameReportCommand = new DelegateCommand(OpenGameReport);
            return vm;
        }

        /// <summary>The overall-used line, from one already read memory status.</summary>
        private static void FillMemoryTitle(FennoLin.ViewModels.NewUi.Screens.ModesViewModel vm, Tuple<int, ulong, ulong> st)
        {
            vm.MemoryPercent = st.Item1;
            // Thresholds: 90 and above is red, 70–89 orange, below 70 green; for example 75 is
            // orange.
            vm.MemoryKind = st.Item1 >= 90 ? "red" : st.Item1 >= 70 ? "orange" : "green";
            vm.MemoryTitle = Loc.F("Tools.Modes.MemoryTitle", Loc.F("Tools.Format.Percent", st.Item1));
            // The second value less the third is shown as used, out of the second as the whole.
            vm.MemoryUsed = Loc.F("Tools.Modes.MemoryUsed", FormatBytes((long)(st.Item2 - st.Item3)), FormatBytes((long)st.Item2));
        }

        /// <summary>A kept entry's own app name when it resolves (exe description), else its file name: installers are often named randomly while their exe says what they are.</summary>
        private static string KeepName(string entry)
        {
            try
            {
                if (File.Exists(entry))
                {
                    FileVersionInfo v = FileVersionInfo.GetVersionInfo(entry);
                    string desc = !string.IsNullOrWhiteSpace(v.FileDescription) ? v.FileDescription : v.ProductName;
                    if (!string.IsNullOrWhiteSpace(desc)) return desc.Trim();
                }
                // Paths that do not exist fall back to the bare file name; a path the framework
                // rejects throws and the raw entry is returned instead.
                return Path.GetFileNameWithoutExtension(entry);
            }
            catch (Exception) { return entry; }
        }

        /// <summary>One Background Apps row: Sleep, Wake or Close extras as its action, and a Keep running option unless it is already kept. Protected apps and browsers get a reason and no action.</summary>
        private static MemoryRow MemoryRowFor(Services.BackgroundApps.BackgroundApp a, List<string> keep)
        {
            MemoryRow row = new MemoryRow
            {
                Data = a,
                Name = a.Name,
                Memory = ToolsMemory(a.MemoryMB),
                Processes = Loc.N(a.Pids.Count),
                Sleeping = a.Sleeping,
                HasExtras = a.Leftovers > 0 && a.NeverTouch == null && !a.IsBrowser,
                Status = Loc.T(a.Sleeping ? "Optimize.BgApps.Status.Sleeping" : "Optimize.BgApps.Status.Running")
            };
            bool onKeepList = Services.BackgroundApps.TouchRules.OnKeepList(keep, a.ExePath);
            // Precedence is NeverTouch reasons first, then browser. An unrecognised NeverTouch
            // value still gets the Windows text.
            string protect = a.NeverTouch == "security" ? "Tools.Modes.Row.Security"
                : a.NeverTouch == "windows" ? "Tools.Modes.Row.Windows"
                : a.NeverTouch == "driver" ? "Tools.Modes.Row.Driver"
                : a.NeverTouch == "dralerel" ? "Tools.Modes.Row.DraleRel"
                : a.NeverTouch != null ? "Tools.Modes.Row.Windows"
                : a.IsBrowser ? "Tools.Modes.Row.Browser"
                : null;
            if (protect != null)
            {
                row.Detail = Loc.T(protect);
                row.Action = null;
                return row;
            }
            // Example: an unkept app with 2 leftovers shows the leftover-copies text, and its
            // action becomes Close extras.
            row.Detail = onKeepList ? Loc.T("Tools.Modes.Row.Kept")
                : a.Leftovers > 0 ? Loc.P("Tools.BgApps.LeftoverCopies", a.Leftovers)
                : a.Instances > 1 ? Loc.P("Tools.BgApps.WindowsOpen", a.Instances)
                : a.Status;
            row.Action = Loc.T(row.HasExtras ? "Optimize.BgApps.Action.CloseExtras"
                : a.Sleeping ? "Optimize.BgApps.Action.Wake" : "Optimize.BgApps.Action.Sleep");
            if (a.Leftovers == 0 && a.Instances > 1) row.Action = null;  // its own copies, open on purpose: nothing to sleep
            // Kept rows keep their action, but cannot be added to the list a second time.
            row.CanKeep = !onKeepList;
            return row;
        }

        /// <summary>
        /// Watches the main window: once it has stayed minimized or hidden for ten seconds, the UI may be released.
        /// </summary>
        private void WatchMinimizedInMode()
        {
            System.Windows.Window w = System.Windows.Application.Current?.MainWindow;
            ModesLog("[modes] minimize watch: main window " + (w == null ? "none" : w.GetType().Name + ", visible " + w.IsVisible + ", " + w.WindowState));
            if (w == null) return;
            // Showing the window again cancels a pending release; ten seconds away is what triggers it.
            EventHandler check = null;
            DispatcherTimer t = null;
            // Runs on every state or visibility change. Each away event restarts the timer, so the
            // ten seconds count from the last change. Coming back stops it and re-arms a future
            // release.
            check = (s, e) =>
            {
                if (w.WindowState != System.Windows.WindowState.Minimized && w.IsVisible)
                {
                    t?.Stop();
                    _uiReleased = false;
                    return;
                }
                // The timer is created once and reused across every later minimize.
                if (t == null)
                {
                    t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
                    // The tick re-checks everything in ReleaseUiIfAway, since conditions may have
                    // changed during the wait.
                    t.Tick += (s2, e2) => { t.Stop(); ReleaseUiIfAway(w); };
                }
                t.Stop();
                t.Start();
            };
            w.StateChanged += check;
            w.IsVisibleChanged += (s, e) => check(s, EventArgs.Empty);
        }

        /// <summary>Releases the UI once while the window is away and a mode is on: back to the home screen, cached screen data dropped and memory collected, with private memory logged before and after.</summary>
        private void ReleaseUiIfAway(System.Windows.Window w)
        {
            try
            {
                string skip = null;
                if (w.WindowState != System.Windows.WindowState.Minimized && w.IsVisible) skip = "window shown (" + w.GetType().Name + ", " + w.WindowState + ")";
                else if (_uiReleased) skip = "already released";
                else if (ModesService.ActiveMode == Mode.Off) skip = "no mode on";
                else if ((_scan != null && _scan.IsScanningInProgress) || _cleaning || Current?.Screen is FennoLin.ViewModels.NewUi.Screens.ScanningViewModel) skip = "scan or clean running";
                if (skip != null)
                {
                    // Logs only when the skip reason changes, so repeated ticks do not flood the
                    // log. A shown window is not logged when no mode is on.
                    if (skip != _lastReleaseSkip && !(skip.StartsWith("window shown") && ModesService.ActiveMode == Mode.Off))
                        ModesLog("[modes] UI not released: " + skip);
                    _lastReleaseSkip = skip;
                    return;
                }
                _lastReleaseSkip = null;
                // Read before the release so the log line can show the drop, for example 240 MB to
                // 150 MB.
                long before = PrivateMB();
                // Set before navigating so any further tick during this release is skipped as
                // already released.
                _uiReleased = true;
                Go("home", true, true);
                _uninstallLast = null;
                _myPcLast = null;
                _bgOrder = null;
                // Runs off the UI thread. The first collection plus the finalizer wait frees
                // finalizable objects. CompactOnce then makes the second blocking collection
                // compact the large object heap, after which the setting reverts by itself.
                System.Threading.Tasks.Task.Run(() =>
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
                    GC.Collect();
                    ModesLog("[modes] UI released while minimized in " + ModesService.ActiveMode + " Mode: private memory " + before + " MB -> " + PrivateMB() + " MB");
                });
            }
            catch (Exception e) { ModesLog("[modes] release UI: " + e.Message); }
        }

        /// <summary>Logs a line to the main log and to the modes log in the logs folder.</summary>
        internal static void ModesLog(string line)
        {
            Log(line, null);
            try
            {
                // Any failure to write here is swallowed, so logging never throws into callers
                // such as the release path.
                File.AppendAllText(Path.Combine(Services.Utils.FileUtils.GetLogsFolder(), "DraleRel.Modes.log"),
                    string.Format("[{0:dd/MM/yyyy HH:mm:ss}] {1}{2}", DateTime.Now, line, Environment.NewLine));
            }
            catch (Exception) { }
        }

        /// <summary>Current process private bytes, -1 when unreadable (the line then proves nothing, and says so).</summary>
        private static long PrivateMB()
        {
            // Integer division truncates: 157,286,399 bytes reports as 149 MB.
            try { using (var p = System.Diagnostics.Process.GetCurrentProcess()) return p.PrivateMemorySize64 / (1024 * 1024); }
            catch (Exception) { return -1; }
        }

        public ScreenHolder Current
        {
            get { return _current; }
            // Only the controller swaps screens; SetProperty raises the change notification only
            // when the holder actually differs.
            private set { SetProperty(ref _current, value); }
        }

        public string ActiveNav
        {
            get { return _nav; }
            set { SetProperty(ref _nav, value); }
        }

        /// <summary>Screens render off screen as a render test, so the real logs folder is left alone.</summary>
        public static NewUiController ForTests(bool pro)
        {
            // An override that is already set is kept, so a caller may choose its own folder
            // before this runs.
            if (String.IsNullOrEmpty(Services.Utils.FileUtils.LogsFolderOverride))
                Services.Utils.FileUtils.LogsFolderOverride = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dralerel-render-logs");
            // No shell is passed, so screens built this way run without shell services.
            return new NewUiController(null, pro);
        }

        /// <summary>Controller against the shell's services.</summary>
        public NewUiController(IShellViewModel ishell) : this(ishell, false) { }
    }
}
