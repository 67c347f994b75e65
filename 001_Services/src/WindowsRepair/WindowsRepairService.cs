/*
 * Windows repair: makes a restore point, then repairs the Windows image (DISM), checks the system
 * files (SFC) and scans the system drive (chkdsk), reporting each step as it goes; needs
 * administrator rights. Also reads the crashes Windows logged (blue screens, unexpected shutdowns,
 * programs that stopped working or responding) for the repair screen's crash list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using Services.Interfaces;
using Services.Localization;

namespace Services.WindowsRepair
{
    public class WindowsRepairService
    {
        private readonly ILog _log;

        public WindowsRepairService(ILog log)
        {
            _log = log;
        }

        public static List<RepairStep> NewPlan()
        {
            return new[] { "restorepoint", "image", "systemfiles", "disk" }
                .Select(id => new RepairStep { Id = id, Name = Loc.T("Tuneup.Repair.Step." + id), State = RepairStepState.Waiting }).ToList();
        }

        /// <summary>Runs the steps one after another; progress gets a copy of all steps after each change.</summary>
        public Task RunAsync(Action<List<RepairStep>> progress, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var steps = NewPlan();
                Action report = () => progress?.Invoke(steps.Select(s => new RepairStep { Id = s.Id, Name = s.Name, State = s.State, Result = s.Result }).ToList());
                report();
                foreach (var step in steps)
                {
                    token.ThrowIfCancellationRequested();
                    step.State = RepairStepState.Running;
                    report();
                    step.Result = Run(step.Id);
                    step.State = RepairStepState.Done;
                    _log?.Info("[Windows repair] " + step.Id + ": " + step.Result);
                    report();
                }
            }, token);
        }

        private string Run(string id)
        {
            string system = Environment.GetFolderPath(Environment.SpecialFolder.System);
            switch (id)
            {
                case "restorepoint":
                    return Loc.T(CreateRestorePoint("DraleRel: before Windows Repair") ? "Tuneup.Repair.Result.Made" : "Tuneup.Repair.Result.NotMade");
                case "image":
                    return Result(Tool(Path.Combine(system, "dism.exe"), "/Online /Cleanup-Image /RestoreHealth"));
                case "systemfiles":
                    return Result(Tool(Path.Combine(system, "sfc.exe"), "/scannow"));
                default:
                    string drive = Path.GetPathRoot(system)?.TrimEnd('\\');
                    return Result(Tool(Path.Combine(system, "chkdsk.exe"), drive + " /scan"));
            }
        }

        private static string Result(int? exitCode)
        {
            return exitCode == null ? Loc.T("Tuneup.Repair.Result.NotRun")
                : exitCode == 0 ? Loc.T("Tuneup.Repair.Result.Ok")
                : Loc.F("Tuneup.Repair.Result.Code", exitCode);
        }

        /// <summary>The tool's exit code; null when it could not be started.</summary>
        private int? Tool(string exe, string args)
        {
            try
            {
                using (var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true }))
                {
                    // The output is read to its end so the tool never blocks on a full pipe.
                    p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch (Exception e)
            {
                _log?.Warning("[Windows repair] " + exe, e);
                return null;
            }
        }

        /// <summary>A System Restore point of the application-install type; false when none could be made.</summary>
        public static bool CreateRestorePoint(string description)
        {
            try
            {
                using (var restore = new ManagementClass(@"\\.\root\default", "SystemRestore", null))
                    return Convert.ToInt32(restore.InvokeMethod("CreateRestorePoint", new object[] { description, 0, 100 })) == 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>The crashes of the last days, newest first, at most max; none when the event logs cannot be read.</summary>
        public static List<CrashRecord> GetRecentCrashes(int days, int max)
        {
            var crashes = new List<CrashRecord>();
            string since = "TimeCreated[timediff(@SystemTime) <= " + (long)TimeSpan.FromDays(days).TotalMilliseconds + "]";
            Read(crashes, "System", "*[System[Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41 and " + since + "]]", e => CrashGroups.Shutdown);
            Read(crashes, "System", "*[System[Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'] and EventID=1001 and " + since + "]]", e => CrashGroups.BlueScreen);
            Read(crashes, "Application", "*[System[Provider[@Name='Application Error'] and EventID=1000 and " + since + "]]", e => "App stopped working");
            Read(crashes, "Application", "*[System[Provider[@Name='Application Hang'] and EventID=1002 and " + since + "]]", e => "App stopped responding");
            return crashes.OrderByDescending(c => c.Time).Take(max).ToList();
        }

        private static void Read(List<CrashRecord> into, string log, string query, Func<EventRecord, string> kind)
        {
            try
            {
                using (var reader = new EventLogReader(new EventLogQuery(log, PathType.LogName, query)))
                    for (var e = reader.ReadEvent(); e != null; e = reader.ReadEvent())
                        using (e)
                        {
                            var data = e.Properties.Select(p => p.Value as string).ToList();
                            // Program events name the program first and give its full path among the later fields.
                            string app = data.FirstOrDefault(), path = data.FirstOrDefault(d => d != null && Path.IsPathRooted(d) && d.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
                            string k = kind(e);
                            if (k.StartsWith("App", StringComparison.Ordinal) && string.Equals(app, "explorer.exe", StringComparison.OrdinalIgnoreCase)) k = CrashGroups.Explorer;
                            into.Add(new CrashRecord { Kind = k, Time = e.TimeCreated ?? DateTime.Now, ExePath = path, AppName = app });
                        }
            }
            catch (Exception) { }
        }
    }
}
