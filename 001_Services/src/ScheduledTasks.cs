/*
 * The scheduled tasks of the startup screen: the tasks not of Windows' own library folder, each
 * with the program it starts and that program's trust; what starts a task, in words; and the
 * switch, whose change is noted in the Rescue Center.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Services.Definitions;
using Services.Localization;
using Services.Rescue;
using Services.TrustRating;

namespace Services
{
    public static class ScheduledTasks
    {
        public static List<StartupTask> List(IEnumerable<StartupTask.Info> tasks, Func<string, TrustResult> rate)
        {
            var list = new List<StartupTask>();
            foreach (var t in tasks)
            {
                if ((t.Path ?? "").StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase)) continue;
                var program = string.IsNullOrEmpty(t.Program) ? null : Environment.ExpandEnvironmentVariables(t.Program.Trim().Trim('"'));
                TrustResult trust = null;
                try { trust = program == null ? null : rate?.Invoke(program); } catch (Exception) { }
                list.Add(new StartupTask
                {
                    Task = t,
                    Program = program,
                    Command = string.IsNullOrWhiteSpace(t.Arguments) ? program : program + " " + t.Arguments.Trim(),
                    Publisher = trust?.Level == TrustLevel.Signed ? trust.Publisher : null,
                    Trust = trust?.Level ?? TrustLevel.Unknown,
                    Enabled = t.Enabled,
                    IsOurs = (t.Name ?? "").StartsWith(Constants.REGISTRY_APP_NAME, StringComparison.OrdinalIgnoreCase),
                });
            }
            return list.OrderBy(x => x.Task.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>What starts the task ("At log on · Daily"); empty when it has no trigger.</summary>
        public static string TriggerSummary(StartupTask.Info task)
        {
            return string.Join(" · ", (task.Triggers ?? new List<string>()).Distinct().Select(TriggerText));
        }

        private static string TriggerText(string kind)
        {
            switch (kind)
            {
                case "Logon": return Loc.T("Optimize.Startup.Tasks.Trigger.Logon");
                case "Boot": return Loc.T("Optimize.Startup.Tasks.Trigger.Boot");
                case "Daily": return Loc.T("Optimize.Startup.Tasks.Trigger.Daily");
                case "Weekly": return Loc.T("Optimize.Startup.Tasks.Trigger.Weekly");
                case "Monthly": case "MonthlyDOW": return Loc.T("Optimize.Startup.Tasks.Trigger.Monthly");
                case "Idle": return Loc.T("Optimize.Startup.Tasks.Trigger.Idle");
                case "Time": return Loc.T("Optimize.Startup.Tasks.Trigger.Once");
                case "Event": return Loc.T("Optimize.Startup.Tasks.Trigger.Event");
                default: return Loc.T("Optimize.Startup.Tasks.Trigger.Other");
            }
        }

        /// <summary>Null when done, else the message to show; on success the item shows the new state.</summary>
        public static string SetEnabled(RealTaskSource source, StartupTask t, bool on, RescueCenter rescue)
        {
            try
            {
                source.SetEnabled(t.Task.Path, on);
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                return Loc.F("Optimize.Startup.Tasks.WriteFailed", t.Task.Name, ex.Message);
            }
            t.Enabled = on;
            t.Task.Enabled = on;
            // A task's state is not a file or a registry value the center can put back: it is noted.
            try
            {
                var r = rescue?.Begin("startup", Loc.F("Optimize.Startup.Tasks.RescueTitle", t.Task.Name));
                if (r != null)
                {
                    r.Note(t.Task.Path, Loc.F(on ? "Optimize.Startup.Tasks.RescueOn" : "Optimize.Startup.Tasks.RescueOff", t.Task.Path));
                    r.Commit();
                }
            }
            catch (Exception) { }
            return null;
        }
    }
}
