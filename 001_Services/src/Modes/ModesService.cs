/*
 * The performance modes. TurnOn plans the mode over the running programs, closes extra copies,
 * puts the rest to sleep (suspends them) and, when asked, stops the services the mode pauses; what it
 * changed is kept in modes-state.json so TurnOff, or RestoreLeftovers after a restart, puts it back.
 * The options (auto switches, keep lists) are kept in modes.json.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Newtonsoft.Json;
using Services.BackgroundApps;
using Services.Definitions;
using Services.Models.Antispyware;

namespace Services.Modes
{
    public class ModesService
    {
        private static readonly object Gate = new object();

        private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.APP_DATA_FOLDER);
        private static string OptionsFile => Path.Combine(Folder, "modes.json");
        private static string StateFile => Path.Combine(Folder, "modes-state.json");

        public static ModeState State
        {
            get
            {
                lock (Gate)
                {
                    if (!File.Exists(StateFile)) return new ModeState();
                    try { return JsonConvert.DeserializeObject<ModeState>(File.ReadAllText(StateFile)) ?? new ModeState(); }
                    catch (JsonException) { return new ModeState(); }
                }
            }
        }

        public static Mode ActiveMode => State.Active;

        /// <summary>Scheduled scans and cleans wait while a mode is on.</summary>
        public static bool ScheduledWorkPaused => ActiveMode != Mode.Off && ActiveMode != Mode.None;

        /// <summary>The Windows services a mode pauses while it is on.</summary>
        public static List<string> ServicesFor(Mode mode)
        {
            switch (mode)
            {
                case Mode.Game: case Mode.Gamer: case Mode.SilentGame: case Mode.Streamer:
                case Mode.Focus: case Mode.Coder: case Mode.OfficeWork:
                    return new List<string> { "wuauserv", "BITS", "DoSvc", "InstallService" };
                case Mode.Battery:
                    return new List<string> { "DoSvc", "InstallService" };
                default:
                    return new List<string>();
            }
        }

        public bool BatteryModeAvailable
        {
            get
            {
                try { return GetSystemPowerStatus(out var s) && s.BatteryFlag != 128 && s.BatteryFlag != 255; }
                catch (Exception) { return false; }
            }
        }

        public ModeOptions LoadOptions()
        {
            lock (Gate)
            {
                if (!File.Exists(OptionsFile)) return new ModeOptions();
                return JsonConvert.DeserializeObject<ModeOptions>(File.ReadAllText(OptionsFile)) ?? new ModeOptions();
            }
        }

        public void SaveOptions(ModeOptions options)
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllText(OptionsFile, JsonConvert.SerializeObject(options, Formatting.Indented));
            }
        }

        public void AddKeep(string path)
        {
            var o = LoadOptions();
            if (!o.KeepRunning.Contains(path, StringComparer.OrdinalIgnoreCase)) o.KeepRunning.Add(path);
            SaveOptions(o);
        }

        public void RemoveKeep(string entry)
        {
            var o = LoadOptions();
            o.KeepRunning.RemoveAll(e => string.Equals(e, entry, StringComparison.OrdinalIgnoreCase));
            SaveOptions(o);
        }

        public void SetKeepFor(Mode mode, string path, bool keep)
        {
            var o = LoadOptions();
            if (!o.KeepFor.TryGetValue(ModeOptions.Key(mode), out var list) || list == null) o.KeepFor[ModeOptions.Key(mode)] = list = new List<string>();
            list.RemoveAll(e => string.Equals(e, path, StringComparison.OrdinalIgnoreCase));
            if (keep) list.Add(path);
            SaveOptions(o);
        }

        /// <summary>The running programs as mode candidates, with the scan's figures where it has them.</summary>
        public List<ModeCandidate> Candidates()
        {
            var scanned = new Dictionary<int, ProcessInfo>();
            try { foreach (var p in new ProcessMonitorService().Snapshot(false)) scanned[p.Pid] = p; } catch (Exception) { }
            var list = new List<ModeCandidate>();
            foreach (var app in new BackgroundAppsService().List(true))
            {
                var c = new ModeCandidate
                {
                    ProcessName = app.Name, ExePath = app.ExePath, Instances = (int)app.Instances,
                    Pids = app.Pids, LeftoverPids = app.LeftoverPids, IsBrowser = app.IsBrowser,
                    Sleeping = app.Sleeping, NeverTouch = app.NeverTouch, HasWindow = app.Pids.Any(HasWindow)
                };
                var p = app.Pids.Select(id => scanned.TryGetValue(id, out var x) ? x : null).FirstOrDefault(x => x != null);
                if (p != null) c.App = new ProcessInfo { Pid = p.Pid, Name = p.Name, Path = p.Path, Trust = p.Trust, MemoryMB = app.MemoryMB, CpuPercent = p.CpuPercent };
                list.Add(c);
            }
            return list;
        }

        public List<ModePlanItem> PlanAll(Mode mode)
        {
            return Plan(mode, Candidates());
        }

        /// <summary>The mode's plan for these candidates, with the keep-running lists (everywhere and this mode's own).</summary>
        public List<ModePlanItem> Plan(Mode mode, List<ModeCandidate> candidates)
        {
            var o = LoadOptions();
            var keep = o.KeepRunning.ToList();
            if (o.KeepFor.TryGetValue(ModeOptions.Key(mode), out var own) && own != null) keep.AddRange(own);
            return ModeRules.Plan(mode, candidates, keep.ToArray());
        }

        /// <summary>Measures the processor use of the planned programs again and fills it in.</summary>
        public void RefreshCpu(List<ModePlanItem> plan)
        {
            var now = new ProcessMonitorService().Snapshot(true).GroupBy(p => p.Pid).ToDictionary(g => g.Key, g => g.First());
            foreach (var item in plan)
            {
                var c = item.Candidate;
                var cpu = c.Pids.Where(now.ContainsKey).Sum(id => now[id].CpuPercent);
                if (c.App == null)
                {
                    var first = c.Pids.FirstOrDefault(now.ContainsKey);
                    if (!now.ContainsKey(first)) continue;
                    c.App = now[first];
                }
                c.App.CpuPercent = cpu;
            }
        }

        public ModeResult TurnOn(Mode mode, bool stopNonEssential)
        {
            return Apply(mode, PlanAll(mode), stopNonEssential);
        }

        /// <summary>Carries out a plan: any mode already on is turned off first.</summary>
        public ModeResult Apply(Mode mode, List<ModePlanItem> plan, bool stopNonEssential)
        {
            if (ActiveMode != Mode.Off) TurnOff();
            var state = new ModeState { Active = mode };
            var result = new ModeResult { Mode = mode };
            var names = new List<string>();
            foreach (var item in plan.Where(i => i.Action != ModeAction.None))
            {
                var c = item.Candidate;
                if (item.Action == ModeAction.FullClose)
                {
                    foreach (var pid in c.LeftoverPids)
                        if (ProcessMonitorService.EndProcess(pid)) { result.CopiesClosed++; state.ClosedCopies++; }
                    // A program with no window at all is only closed, not put to sleep.
                    if (item.Kind == AppKind.Background) continue;
                }
                var slept = c.Pids.Except(c.LeftoverPids).Where(Suspend).ToList();
                if (slept.Count == 0 && c.Pids.Count > 0) continue;
                state.SleptPids.AddRange(slept);
                var name = c.App?.Name ?? c.ProcessName;
                state.SleptNames.Add(name);
                names.Add(name);
                result.AppsSlept++;
            }
            if (stopNonEssential)
                foreach (var name in ServicesFor(mode))
                    if (StopService(name)) state.StoppedServices.Add(name);
            result.Names = string.Join(", ", names.Distinct());
            SaveState(state);
            return result;
        }

        public void TurnOff()
        {
            var state = State;
            foreach (var pid in state.SleptPids) Resume(pid);
            foreach (var name in state.StoppedServices) StartService(name);
            SaveState(new ModeState());
        }

        /// <summary>Puts every process of the program at this path to sleep, or wakes it; gives how many changed.</summary>
        public int SetSleeping(string exePath, bool sleep)
        {
            return new BackgroundAppsService().List(false).Where(a => string.Equals(a.ExePath, exePath, StringComparison.OrdinalIgnoreCase))
                .SelectMany(a => a.Pids).Count(sleep ? (Func<int, bool>)Suspend : Resume);
        }

        /// <summary>Puts back what a mode left asleep or stopped when the program ended with the mode on.</summary>
        public void RestoreLeftovers()
        {
            var state = State;
            if (state.SleptPids.Count == 0 && state.StoppedServices.Count == 0) return;
            TurnOff();
        }

        /// <summary>Switches Battery mode on by itself when its auto option is on and the charge is at or below the chosen level; gives the mode now on, or None.</summary>
        public Mode Tick()
        {
            var active = ActiveMode;
            if (active == Mode.Off)
            {
                var o = LoadOptions();
                if (o.BatteryAuto && BatteryModeAvailable && GetSystemPowerStatus(out var s) && s.ACLineStatus == 0 && s.BatteryLifePercent <= o.BatteryAutoPercent)
                {
                    TurnOn(Mode.Battery, false);
                    active = Mode.Battery;
                }
            }
            return active == Mode.Off ? Mode.None : active;
        }

        private static void SaveState(ModeState state)
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllText(StateFile, JsonConvert.SerializeObject(state, Formatting.Indented));
            }
        }

        internal static bool HasWindow(int pid)
        {
            try { using (var p = Process.GetProcessById(pid)) return p.MainWindowHandle != IntPtr.Zero; }
            catch (Exception) { return false; }
        }

        internal static bool Suspend(int pid) { return Call(pid, NtSuspendProcess); }

        internal static bool Resume(int pid) { return Call(pid, NtResumeProcess); }

        private static bool Call(int pid, Func<IntPtr, int> op)
        {
            try { using (var p = Process.GetProcessById(pid)) return op(p.Handle) == 0; }
            catch (Exception) { return false; }
        }

        private static bool StopService(string name)
        {
            try
            {
                using (var sc = new ServiceController(name))
                {
                    if (sc.Status != ServiceControllerStatus.Running) return false;
                    sc.Stop();
                    return true;
                }
            }
            catch (Exception) { return false; }
        }

        private static void StartService(string name)
        {
            try { using (var sc = new ServiceController(name)) if (sc.Status == ServiceControllerStatus.Stopped) sc.Start(); }
            catch (Exception) { }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEM_POWER_STATUS
        {
            public byte ACLineStatus;
            public byte BatteryFlag;
            public byte BatteryLifePercent;
            public byte SystemStatusFlag;
            public int BatteryLifeTime;
            public int BatteryFullLifeTime;
        }

        [DllImport("kernel32.dll")]
        private static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);

        [DllImport("ntdll.dll")]
        private static extern int NtSuspendProcess(IntPtr handle);

        [DllImport("ntdll.dll")]
        private static extern int NtResumeProcess(IntPtr handle);
    }
}
