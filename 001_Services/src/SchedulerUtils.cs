/*
 * Creates, starts, reads and deletes the product's Windows scheduled tasks: the daily scheduled
 * scan, tune-up and drive shred, the start at logon, and the elevated "skip UAC" start. The tasks
 * run the main program (or the updater for a reminder) with the switches its start reads.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32.TaskScheduler;
using Services.Definitions;

namespace Services
{
    public class SchedulerUtils
    {
        public const string ScanTaskName = "DraleRel Scheduled Scan";
        public const string TuneupTaskName = "DraleRel Scheduled Tuneup";
        public const string ShredTaskName = "DraleRel Scheduled Drive Shred";
        public const string BootStartTaskName = "DraleRel Startup";
        public const string SkipUacTaskName = "DraleRel Skip UAC";

        // The int values of the scan and tune-up actions the settings keep (RemoveAll, CheckOnly,
        // Notify; RunRepairTuneup, NotifyPopup).
        const int ScanCheckOnly = 1;
        const int ScanNotify = 2;
        const int TuneupNotify = 1;

        private readonly string _exePath;

        public SchedulerUtils(string exePath)
        {
            _exePath = exePath;
        }

        public static string EvlaNexPath
        {
            get
            {
                var dir = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly()?.Location ?? typeof(SchedulerUtils).Assembly.Location);
                return Path.Combine(dir ?? "", Constants.EvlaNexAppFileName);
            }
        }

        /// <summary>
        /// Turns a 12-hour hour, minute and AM/PM (as text, as settings keep them) into that time on
        /// the start date. 12 AM is midnight and 12 PM is noon.
        /// </summary>
        public static DateTime GetAMPMto24(string hour, string minute, string ampm, DateTime startDate)
        {
            int h = int.Parse(hour, CultureInfo.InvariantCulture) % 12;
            int m = int.Parse(minute, CultureInfo.InvariantCulture);
            if (string.Equals(ampm, "PM", StringComparison.OrdinalIgnoreCase)) h += 12;
            return startDate.Date.AddHours(h).AddMinutes(m);
        }

        /// <summary>
        /// True when the daily task exists and its last run is older than the last time its trigger
        /// was due (or Windows counts missed runs for it).
        /// </summary>
        public static bool DailyScheduledTaskMissed(string taskName)
        {
            try
            {
                using (var ts = new TaskService())
                {
                    var task = ts.GetTask(taskName);
                    if (task == null || !task.Enabled) return false;
                    if (task.NumberOfMissedRuns > 0) return true;
                    var daily = task.Definition.Triggers.OfType<DailyTrigger>().FirstOrDefault();
                    if (daily == null) return false;
                    var due = LastDue(daily.StartBoundary, daily.DaysInterval, DateTime.Now);
                    return due.HasValue && task.LastRunTime < due.Value;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static DateTime? LastDue(DateTime start, short daysInterval, DateTime now)
        {
            if (now < start) return null;
            int every = Math.Max((short)1, daysInterval);
            int periods = (int)((now - start).TotalDays / every);
            return start.AddDays(periods * every);
        }

        internal static string ScanArguments(int action)
        {
            return action == ScanCheckOnly ? "/startscan --scanonly" : action == ScanNotify ? "--autoscanreminder" : "/startscan";
        }

        internal static string TuneupArguments(int action)
        {
            return action == TuneupNotify ? "--autotuneupreminder" : "/tuneup";
        }

        public void CreateScheduledScan(int action, int daysInterval, DateTime startDate, string hour, string minute, string ampm, bool whenIdle, bool runIfMissed)
        {
            // A notify-only schedule starts the updater, which shows the reminder popup.
            string program = action == ScanNotify ? EvlaNexPath : _exePath;
            CreateDaily(ScanTaskName, program, ScanArguments(action), daysInterval, GetAMPMto24(hour, minute, ampm, startDate), whenIdle, runIfMissed);
        }

        public void CreateScheduledTuneup(int action, int daysInterval, DateTime startDate, string hour, string minute, string ampm, bool whenIdle, bool runIfMissed)
        {
            string program = action == TuneupNotify ? EvlaNexPath : _exePath;
            CreateDaily(TuneupTaskName, program, TuneupArguments(action), daysInterval, GetAMPMto24(hour, minute, ampm, startDate), whenIdle, runIfMissed);
        }

        public void CreateScheduledShred(int daysInterval, DateTime startDate, string hour, string minute, string ampm, bool whenIdle, bool runIfMissed)
        {
            CreateDaily(ShredTaskName, _exePath, "/shred", daysInterval, GetAMPMto24(hour, minute, ampm, startDate), whenIdle, runIfMissed);
        }

        public void DeleteScheduledScan()
        {
            DeleteTask(ScanTaskName);
        }

        public void DeleteAutoTuneupTask()
        {
            DeleteTask(TuneupTaskName);
        }

        public void DeleteAutoShredTask()
        {
            DeleteTask(ShredTaskName);
        }

        /// <summary>Starts the program at each logon of the current user, with highest rights.</summary>
        public void ScheduleBootStart()
        {
            using (var ts = new TaskService())
            {
                var td = ts.NewTask();
                td.RegistrationInfo.Description = "Starts DraleRel when you log on.";
                td.Principal.RunLevel = TaskRunLevel.Highest;
                td.Triggers.Add(new LogonTrigger { UserId = Environment.UserDomainName + "\\" + Environment.UserName, Delay = TimeSpan.FromSeconds(30) });
                td.Actions.Add(new ExecAction(_exePath, null, Path.GetDirectoryName(_exePath)));
                td.Settings.DisallowStartIfOnBatteries = false;
                td.Settings.StopIfGoingOnBatteries = false;
                td.Settings.ExecutionTimeLimit = TimeSpan.Zero;
                ts.RootFolder.RegisterTaskDefinition(BootStartTaskName, td);
            }
        }

        public void DeleteScheduledFennoLinStart()
        {
            DeleteTask(BootStartTaskName);
        }

        /// <summary>
        /// Runs the elevated start task when it exists, is enabled and points at this program;
        /// false when it cannot be used.
        /// </summary>
        public bool StartSkipUACTask()
        {
            try
            {
                using (var ts = new TaskService())
                {
                    var task = ts.GetTask(SkipUacTaskName);
                    if (task == null || !task.Enabled) return false;
                    var exec = task.Definition.Actions.OfType<ExecAction>().FirstOrDefault();
                    if (exec == null || !string.Equals(exec.Path?.Trim('"'), _exePath, StringComparison.OrdinalIgnoreCase)) return false;
                    task.Run();
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void CreateDaily(string name, string program, string arguments, int daysInterval, DateTime start, bool whenIdle, bool runIfMissed)
        {
            using (var ts = new TaskService())
            {
                var td = ts.NewTask();
                td.RegistrationInfo.Description = name;
                td.Triggers.Add(new DailyTrigger((short)Math.Max(1, daysInterval)) { StartBoundary = start });
                td.Actions.Add(new ExecAction(program, arguments, Path.GetDirectoryName(program)));
                // A run missed while the PC was off starts as soon as possible when the user asked for it.
                td.Settings.StartWhenAvailable = runIfMissed;
                td.Settings.RunOnlyIfIdle = whenIdle;
                if (whenIdle)
                {
                    td.Settings.IdleSettings.IdleDuration = TimeSpan.FromMinutes(10);
                    td.Settings.IdleSettings.WaitTimeout = TimeSpan.FromHours(1);
                    td.Settings.IdleSettings.StopOnIdleEnd = false;
                }
                td.Settings.DisallowStartIfOnBatteries = false;
                td.Settings.StopIfGoingOnBatteries = false;
                ts.RootFolder.RegisterTaskDefinition(name, td);
            }
        }

        private static void DeleteTask(string name)
        {
            using (var ts = new TaskService())
            {
                if (ts.GetTask(name) != null) ts.RootFolder.DeleteTask(name, false);
            }
        }
    }
}
