/*
 * Builds the My PC screen model in one synchronous pass: it reads hardware and OS facts through
 * WMI queries, performance counters, the drive list and the PcHealth reader services. Each
 * measurement goes through a PcHealthRules check whose HealthResult sets that card's pill, its bar
 * colour, its fix text and buttons, and is also added to the shared results list. After every card
 * is filled, that list feeds the overall verdict and the alert count. The finished model is cached
 * with the language it was built in. The method sleeps for more than a second in total while
 * sampling, so it blocks its caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using Prism.Commands;
using Prism.Mvvm;
using Services;
using Services.BackgroundApps;
using Services.DiskHealth;
using Services.Models.Antispyware;
using Services.Localization;
using Services.PcHealth;
using Services.TrustRating;
using FennoLin.ViewModels.NewUi.Screens;
using FennoLin.Views.NewUi;

namespace FennoLin.ViewModels.NewUi.Live
{
    public partial class NewUiController : BindableBase
    {
        // == My PC =========================================================

        private object BuildMyPcFull()
        {
            // The language is read before any work starts, so the cached model is tagged with the
            // language it was actually built in.
            string langNow = Services.Localization.Loc.Language.Code;
            Services.PcHealth.PerfSampler.Start(); // begin sampling CPU/memory
            // The sample model supplies the cards, their ids and their buttons, but its
            // placeholder lines are cleared below before real data goes in.
            ViewModels.NewUi.Screens.MyPcViewModel vm = ViewModels.NewUi.Screens.MyPcViewModel.CreateSample(IsPro);
            vm.BackCommand = BackCommand;

            // Runs one WQL query and returns its rows as a list. Any failure gives an empty list,
            // so callers get a null from FirstOrDefault or a count of zero instead of an
            // exception. ToList materialises the rows before the searcher is disposed.
            Func<string, List<ManagementObject>> q = delegate(string wql)
            {
                try
                {
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(wql))
                        return searcher.Get().Cast<ManagementObject>().ToList();
                }
                catch (Exception) { return new List<ManagementObject>(); }
            };
            // Turns a WMI property into trimmed text, with null becoming an empty string, so
            // string concatenation never meets a null.
            Func<object, string> Str = delegate(object v) { string s = v == null ? null : v.ToString(); return (s == null ? "" : s).Trim(); };

            // ToDictionary throws on a duplicate card Id, and the lookups below throw if an id
            // such as "processor" is missing from the sample.
            Dictionary<string, ViewModels.NewUi.Screens.PcCard> cards = vm.Cards.ToDictionary(c => c.Id, c => c);
            foreach (ViewModels.NewUi.Screens.PcCard c0 in vm.Cards) c0.Lines.Clear();

            List<Services.PcHealth.HealthResult> results = new List<Services.PcHealth.HealthResult>();
            // Captured once so that every date-based rule judges against the same moment.
            DateTime now = DateTime.Now;

            // ---- Processor --------------------------------------------------
            ManagementObject cpu = q("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor").FirstOrDefault();
            // Stays at zero if the performance counter cannot be created or read.
            float cpuNow = 0f;
            try
            {
                using (PerformanceCounter pc = new PerformanceCounter("Processor", "% Processor Time", "_Total"))
                {
                    // A rate counter's first NextValue returns 0. The second read, taken 500 ms
                    // later, gives the real load over that interval.
                    pc.NextValue();
                    Thread.Sleep(500);
                    cpuNow = pc.NextValue();
                }
            }
            catch { }
            ViewModels.NewUi.Screens.PcCard cpuCard = cards["processor"];
            // The five-minute average is null until the sampler has data. In that case the instant
            // reading fills the big value and percent, the unit text switches, and a line is added
            // to say the figure is judged from a single reading.
            double? cpuAvg = PerfSampler.CpuAverage(TimeSpan.FromMinutes(5));
            Services.PcHealth.HealthResult cpuRes = PcHealthRules.Processor(cpuAvg);
            results.Add(cpuRes);
            SetPill(cpuCard, cpuRes);
            cpuCard.BigValue = Loc.N(cpuAvg.HasValue ? cpuAvg.Value : cpuNow, 1);
            cpuCard.Percent = cpuAvg.HasValue ? cpuAvg.Value : cpuNow;
            cpuCard.BigUnit = Loc.T(cpuAvg.HasValue ? "Tuneup.MyPc.Cpu.UnitAvg" : "Tuneup.MyPc.Cpu.UnitUsage");
            if (cpu != null) { cpuCard.Lines.Add(Str(cpu["Name"])); cpuCard.Lines.Add(Loc.F("Tuneup.MyPc.Cpu.Cores", Str(cpu["NumberOfCores"]), Str(cpu["NumberOfLogicalProcessors"]), Str(cpu["MaxClockSpeed"]))); }
            if (!cpuAvg.HasValue) cpuCard.Lines.Add(Loc.T("Tuneup.MyPc.Cpu.Judged"));
            if (cpuRes.Flagged)
            {
                // One colour marks Bad and another marks any other flagged level. The same pattern
                // is used on the memory and storage cards.
                cpuCard.BarColor = cpuRes.Level == HealthLevel.Bad ? Palette.Hex("#EF4444") : Palette.Hex("#F59E0B");
                cpuCard.FixBold = Loc.T(cpuRes.Level == HealthLevel.Bad ? "Tuneup.MyPc.Cpu.Above90" : "Tuneup.MyPc.Cpu.Above70");
                ProcessMonitorService mon = new ProcessMonitorService();
                // The first snapshot's result is ignored. Only the second one, taken 800 ms later,
                // is filtered and ranked.
                mon.Snapshot(false);
                Thread.Sleep(800);
                // Keeps processes above PID 4 that show nonzero CPU and takes the top three. For
                // example, loads of 30, 12, 5 and 2 percent keep 30, 12 and 5.
                List<ProcessInfo> busy = mon.Snapshot(true).Where(x => x.Pid > 4 && x.CpuPercent > 0).OrderByDescending(x => x.CpuPercent).Take(3).ToList();
                // A busy process counts as not known when its trust level is Unknown or Concern.
                // Processes with no trust data are left out.
                List<ProcessInfo> unknown = busy.Where(x => x.Trust != null && (x.Trust.Level == TrustLevel.Unknown || x.Trust.Level == TrustLevel.Concern)).ToList();
                cpuCard.FixText = (busy.Count > 0 ? Loc.F("Tuneup.MyPc.Cpu.Busiest", string.Join(" · ", busy.Select(x => Loc.F("Tuneup.MyPc.Cpu.BusiestItem", x.Name, x.CpuPercent)))) : "")
                                  + (unknown.Count > 0 ? " " + Loc.P("Tuneup.MyPc.Cpu.NotKnown", unknown.Count, string.Join(", ", unknown.Select(x => x.Name))) : "");
                // Offers a scan when any of the busiest processes is not known, and otherwise
                // offers the process monitor.
                cpuCard.Buttons.Add(unknown.Count > 0 ? Btn("Tuneup.MyPc.Btn.ScanNow", StartScanFromHome, false) : Btn("Tuneup.MyPc.Btn.ProcessMonitor", () => Go("processmon", true, false), false));
            }
            cpuCard.Buttons.Add(Btn("Tuneup.MyPc.Btn.WhatsNormal", () => Tell(Loc.T("Tuneup.MyPc.Cpu.Normal")), true));

            // ---- Memory -----------------------------------------------------
            ManagementObject os = q("SELECT Caption, Version, InstallDate, TotalVisibleMemorySize, FreePhysicalMemory, OSArchitecture FROM Win32_OperatingSystem").FirstOrDefault();
            ViewModels.NewUi.Screens.PcCard memCard = cards["memory"];
            double totalMem = 0;
            // Memory is judged on a 15-minute average, while the percentage shown comes from the
            // current WMI figures below.
            double? memAvg = PerfSampler.MemoryAverage(TimeSpan.FromMinutes(15));
            Services.PcHealth.HealthResult memRes = PcHealthRules.Memory(memAvg);
            results.Add(memRes);
            SetPill(memCard, memRes);
            if (os != null)
            {
                // WMI reports these sizes in KiB, so they are multiplied by 1024 to get bytes. For
                // example, 16,000,000 total and 4,000,000 free gives 75.0 percent used.
                double freeMem = Convert.ToDouble(os["FreePhysicalMemory"]) * 1024d;
                totalMem = Convert.ToDouble(os["TotalVisibleMemorySize"]) * 1024d;
                memCard.Percent = 100.0 * (totalMem - freeMem) / totalMem;
                memCard.BigValue = Loc.N(memCard.Percent, 1);
                memCard.Used = FormatBytes((long)(totalMem - freeMem));
                memCard.Free = FormatBytes((long)freeMem);
                // Each row is one memory module's capacity in bytes. They are listed as slots
                // numbered from 1 after the total.
                List<long> sticks = q("SELECT Capacity FROM Win32_PhysicalMemory").Select(x => Convert.ToInt64(x["Capacity"])).ToList();
                memCard.Lines.Add(Loc.F("Tuneup.MyPc.Mem.Total", FormatBytes((long)totalMem)) + (sticks.Count > 0 ? " · " + string.Join(" · ", sticks.Select((c, i) => Loc.F("Tuneup.MyPc.Mem.Slot", i + 1, FormatBytes(c)))) : ""));
            }
            if (!memAvg.HasValue) memCard.Lines.Add(Loc.T("Tuneup.MyPc.Mem.Judged"));
            if (memRes.Flagged)
            {
                memCard.BarColor = memRes.Level == HealthLevel.Bad ? Palette.Hex("#EF4444") : Palette.Hex("#F59E0B");
                memCard.FixBold = Loc.T(memRes.Level == HealthLevel.Bad ? "Tuneup.MyPc.Mem.Above92" : "Tuneup.MyPc.Mem.Above80");
                try
                {
                    // Each running app is passed to TopMemory as a tuple of its name, its memory
                    // converted from MB to bytes, and its instance count, and the three largest
                    // are kept. A failure here is logged and leaves FixText unset.
                    string top = PcHealthRules.TopMemory(new Services.BackgroundApps.BackgroundAppsService().List().Select(a => Tuple.Create(a.Name, a.MemoryMB * 1024L * 1024L, a.Instances)), 3);
                    if (top.Length > 0) memCard.FixText = Loc.F("Tuneup.MyPc.Mem.BiggestUsers", top);
                }
                catch (Exception ex)
                {
                    Log("mypc memory", ex);
                }
                // The Trim removes the leading space when no top-users text was set before this is
                // appended.
                if (PcHealthRules.NeedsMoreMemory(PerfSampler.HighDays(), now, (long)totalMem))
                    memCard.FixText = (memCard.FixText + " " + Loc.T("Tuneup.MyPc.Mem.NeedsMore")).Trim();
                memCard.Buttons.Add(Btn("Tuneup.MyPc.Btn.FreeUpMemory", () => Go("bgapps", true, false), false));
            }
            memCard.Buttons.Add(Btn("Tuneup.MyPc.Btn.WhatsNormal", () => Tell(Loc.T("Tuneup.MyPc.Mem.Normal")), true));

            // ---- Storage (system drive) -------------------------------------
            ViewModels.NewUi.Screens.PcCard diskCard = cards["storage"];
            // The system drive is the ready drive whose name matches the root of the system
            // directory. For example, C:\Windows\system32 gives C:\, which matches the drive named
            // C:\.
            DriveInfo sys = DriveInfo.GetDrives().FirstOrDefault(d => string.Equals(d.Name, Path.GetPathRoot(Environment.SystemDirectory), StringComparison.OrdinalIgnoreCase) && d.IsReady);
            // If no ready system drive is found, the storage result is Unknown and the usage
            // figures stay at the sample's values.
            Services.PcHealth.HealthResult diskRes = sys == null ? HealthResult.Unknown("Storage") : PcHealthRules.Storage(sys.TotalSize, sys.TotalFreeSpace);
            results.Add(diskRes);
            SetPill(diskCard, diskRes);
            if (sys != null)
            {
                diskCard.Percent = 100.0 * (sys.TotalSize - sys.TotalFreeSpace) / sys.TotalSize;
                diskCard.BigValue = Loc.N(diskCard.Percent, 1);
                diskCard.Used = FormatBytes(sys.TotalSize - sys.TotalFreeSpace);
                diskCard.Free = FormatBytes(sys.TotalFreeSpace);
            }
            // The model line describes physical disk index 0. The size is converted to text even
            // when WMI returns no value.
            ManagementObject disk = q("SELECT Model, Size FROM Win32_DiskDrive WHERE Index = 0").FirstOrDefault();
            if (disk != null) diskCard.Lines.Add(Str(disk["Model"]) + " (" + FormatBytes(Convert.ToInt64(disk["Size"] ?? 0L)) + ")");
            if (diskRes.Flagged)
            {
                diskCard.BarColor = diskRes.Level == HealthLevel.Bad ? Palette.Hex("#EF4444") : Palette.Hex("#F59E0B");
                // TrimEnd turns a drive name like C:\ into C: for the message.
                diskCard.FixBold = Loc.F("Tuneup.MyPc.Disk.OnlyFree", FormatBytes(sys.TotalFreeSpace), sys.Name.TrimEnd('\\'));
                diskCard.FixText = Loc.T("Tuneup.MyPc.Disk.FixText");
                diskCard.Buttons.Add(Btn("Tuneup.MyPc.Btn.FreeUpSpace", () => StartScan(new HashSet<string> { "junk" }), false));
                diskCard.Buttons.Add(Btn("Tuneup.MyPc.Btn.DuplicateFinder", () => Go("dupfinder", true, false), true));
                // The uninstaller's sort mode is set before navigating, so the screen opens with
                // that sort already applied.
                diskCard.Buttons.Add(Btn("Tuneup.MyPc.Btn.BiggestPrograms", () => { _uninstallerSort = 1; Go("uninstaller", true, false); }, true));
            }
            diskCard.Buttons.Add(Btn("Tuneup.MyPc.Btn.WhatsNormal", () => Tell(Loc.T("Tuneup.MyPc.Disk.Normal")), true));

            // ---- Operating system -------------------------------------------
            ViewModels.NewUi.Screens.PcCard osCard = cards["os"];
            if (os != null)
            {
                // For example, a Caption of "Microsoft Windows 11 Pro" with OSArchitecture
                // "64-bit" gives "Windows 11 Pro 64-bit".
                osCard.Headline = Str(os["Caption"]).Replace("Microsoft ", "") + " " + Str(os["OSArchitecture"]);
                osCard.Lines.Add(Loc.F("Tuneup.MyPc.Os.Version", Str(os["Version"])));
                // InstallDate is a DMTF date string. If it cannot be converted, the exception is
                // swallowed and the installed line is simply left out.
                try { osCard.Lines.Add(Loc.F("Tuneup.MyPc.Os.Installed", Loc.Date(ManagementDateTimeConverter.ToDateTime(Str(os["InstallDate"]))))); } catch { }
            }
            ViewModels.NewUi.Screens.PcCard gpuCard = cards["graphics"];
            // Adapters whose names match the remote or virtual patterns sort after the others,
            // then larger AdapterRAM comes first. GroupBy keeps the first row for each name in
            // that order, so gpus[0] is the preferred adapter and duplicate names appear once.
            List<ManagementObject> gpus = q("SELECT Name, AdapterRAM FROM Win32_VideoController")
                .OrderBy(x => Regex.IsMatch(Str(x["Name"]), "DisplayLink|Remote|Basic Display|Virtual|Mirage", RegexOptions.IgnoreCase) ? 1 : 0)
                .ThenByDescending(x => Convert.ToInt64(x["AdapterRAM"] ?? 0L))
                .GroupBy(x => Str(x["Name"])).Select(x => x.First()).ToList();
            gpuCard.Headline = gpus.Count > 0 ? Str(gpus[0]["Name"]) : Loc.T("Tuneup.MyPc.Unknown");
            foreach (ManagementObject g in gpus.Skip(1).Take(2)) gpuCard.Lines.Add(Str(g["Name"]));
            if (gpus.Count > 0 && gpus[0]["AdapterRAM"] != null)
            {
                long vram = Convert.ToInt64(gpus[0]["AdapterRAM"]);
                // The VRAM line is inserted at the top, above the extra adapter names, and only
                // when the reported size is positive.
                if (vram > 0) gpuCard.Lines.Insert(0, Loc.F("Tuneup.MyPc.Gpu.Vram", FormatBytes(vram)));
            }
            NetworkLines(cards["network"]);

            // ---- Your specification (quiet) ---------------------------------
            vm.Specs.Clear();
            // Each failed or empty query below becomes "Unknown", a count of zero or "None" in the
            // spec list, never an error.
            ManagementObject mb = q("SELECT Manufacturer, Product FROM Win32_BaseBoard").FirstOrDefault();
            ManagementObject bios = q("SELECT Manufacturer, SMBIOSBIOSVersion FROM Win32_BIOS").FirstOrDefault();
            List<ManagementObject> audio = q("SELECT Name FROM Win32_SoundDevice");
            int printers = q("SELECT Name FROM Win32_Printer").Count;
            // Pointing devices and keyboards are counted together as input devices.
            int inputs = q("SELECT Name FROM Win32_PointingDevice").Count + q("SELECT Name FROM Win32_Keyboard").Count;
            int optical = q("SELECT Name FROM Win32_CDROMDrive").Count;
            ManagementObject monitor = q("SELECT Name FROM Win32_DesktopMonitor").FirstOrDefault();
            string sUnknown = Loc.T("Tuneup.MyPc.Unknown");
            vm.Specs.Add(new ViewModels.NewUi.Screens.PcSpec { Label = Loc.T("Tuneup.MyPc.Spec.Motherboard"), Value = mb == null ? sUnknown : (Str(mb["Manufacturer"]) + " " + Str(mb["Product"])).Trim() });
            vm.Specs.Add(new ViewModels.NewUi.Screens.PcSpec { Label = Loc.T("Tuneup.MyPc.Spec.Bios"), Value = bios == null ? sUnknown : (Str(bios["Manufacturer"]) + " " + Str(bios["SMBIOSBIOSVersion"])).Trim() });
            vm.Specs.Add(new ViewModels.NewUi.Screens.PcSpec { Label = Loc.T("Tuneup.MyPc.Spec.Audio"), Value = Loc.P("Tuneup.MyPc.Spec.SoundDevices", audio.Count) });
            vm.Specs.Add(new ViewModels.NewUi.Screens.PcSpec { Label = Loc.T("Tuneup.MyPc.Spec.Peripherals"), Value = Loc.P("Tuneup.MyPc.Spec.Printers", printers) + " · " + Loc.P("Tuneup.MyPc.Spec.InputDevices", inputs) });
            vm.Specs.Add(new ViewModels.NewUi.Screens.PcSpec { Label = Loc.T("Tuneup.MyPc.Spec.Optical"), Value = optical == 0 ? Loc.T("Tuneup.MyPc.Spec.None") : Loc.N((long)optical) });
            vm.Specs.Add(new ViewModels.NewUi.Screens.PcSpec { Label = Loc.T("Tuneup.MyPc.Spec.Display"), Value = monitor == null ? sUnknown : Str(monitor["Name"]) });

            // ---- Quiet health signals ---------------------------------------
            PcHealthRules.OsFacts osFacts = PcHealthReader.ReadOs();
            DateTime? lastUpdate = PcHealthReader.LastWindowsUpdate();
            Services.PcHealth.HealthResult secRes = PcHealthRules.SecurityUpdates(osFacts, now);
            results.Add(secRes);
            vm.Health.Add(SecurityCard(osFacts, secRes));

            // Whole days between the two calendar dates, ignoring the time of day. For example, a
            // last update on the 3rd read on the 10th gives 7.
            int? updDays = lastUpdate == null ? (int?)null : (int?)(now.Date - lastUpdate.Value.Date).TotalDays;
            Services.PcHealth.HealthResult updRes = PcHealthRules.WindowsUpdate(updDays, PcHealthReader.UpdatesWaitingForRestart());
            results.Add(updRes);
            vm.Health.Add(UpdateCard(lastUpdate, updRes, osFacts, secRes));

            List<KeyValuePair<DateTime, double>> boots = PcHealthReader.BootTimes();
            // boots[0] is the current boot. The baseline is the median of the earlier boot times,
            // so for 40, 30, 50 and 35 seconds this boot is 40 and the baseline is 35. With one
            // boot or none there is no baseline.
            double? boot = boots.Count <= 1 ? (double?)null : PcHealthRules.Median(boots.Skip(1).Select(b => b.Value)); // skip the current boot
            double? thisBoot = boots.Count > 0 ? boots[0].Value : (double?)null;
            Services.PcHealth.HealthResult bootRes = PcHealthRules.Startup(thisBoot, boot);
            results.Add(bootRes);
            vm.Health.Add(StartupCard(boots, boot, bootRes));

            int appCrashes, hangs;
            PcHealthReader.CrashesThisWeek(out appCrashes, out hangs);
            double uptime = PcHealthReader.DaysSinceRestart();
            Services.PcHealth.HealthResult stabRes = PcHealthRules.Stability(appCrashes, hangs, uptime);
            results.Add(stabRes);
            vm.Health.Add(StabilityCard(appCrashes, hangs, uptime, stabRes));

            PcHealthReader.BatteryFacts batt = PcHealthReader.Battery();
            // Without battery facts no battery card is shown, and nothing is added to the results,
            // so the verdict ignores the battery.
            if (batt != null)
            {
                Services.PcHealth.HealthResult battRes = PcHealthRules.Battery(batt.Design, batt.Full);
                results.Add(battRes);
                vm.Health.Add(BatteryCard(batt, battRes));
            }

            List<string> verdicts = DriveVerdicts();
            Services.PcHealth.HealthResult diskH = PcHealthRules.Drives(verdicts);
            results.Add(diskH);
            vm.Health.Add(DrivesCard(verdicts, diskH));

            // ---- Verdict ----------------------------------------------------
            PcHealthRules.Verdict verdict = PcHealthRules.BuildVerdict(results);
            // The alert count is the number of flagged results, skipping any nulls.
            _myPcAlerts = results.Count(r => r != null && r.Flagged);
            vm.VerdictBold = verdict.Bold;
            vm.VerdictRest = verdict.Rest;
            vm.VerdictGood = verdict.AllGood;
            // The command captures this model, so the copied text reflects the model's contents at
            // the moment it is clicked.
            vm.CopyCommand = new DelegateCommand(() =>
            {
                try { Clipboard.SetText(PcInfoText(vm)); Tell(Loc.T("Tuneup.MyPc.Copied")); }
                catch (Exception ex) { Log("copy pc info", ex); Tell(Loc.T("Tuneup.MyPc.CopyFailed")); } // can't fail silently
            });
            // The model and its build language are stored together for later use.
            _myPcLast = vm;
            _myPcLastLang = langNow;
            return vm;
        }

        /// <summary>
        /// The drives' verdicts as the rules expect them: "Good", "Bad", "Caution" for a Warning (as
        /// the disk health service gives it), any other verdict "". A null list or a failed check
        /// both give no drives.
        /// </summary>
        static List<string> DriveVerdicts()
        {
            List<DiskReport> drives;
            try { drives = Services.DiskHealth.DiskHealthService.Check() ?? new List<DiskReport>(); }
            catch (Exception) { drives = new List<DiskReport>(); }
            return drives.Select(d => d.Verdict == DiskVerdict.Good ? "Good" : d.Verdict == DiskVerdict.Bad ? "Bad" : d.Verdict == DiskVerdict.Warning ? "Caution" : "").ToList();
        }
    }
}
