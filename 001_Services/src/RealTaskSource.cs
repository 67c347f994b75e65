/* The scheduled tasks of the Windows Task Scheduler, read and switched through the TaskScheduler library. */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32.TaskScheduler;

namespace Services
{
    public class RealTaskSource
    {
        /// <summary>Every task of the library that starts a program.</summary>
        public List<StartupTask.Info> All()
        {
            var list = new List<StartupTask.Info>();
            using (var ts = new TaskService())
            {
                foreach (var task in ts.RootFolder.AllTasks)
                {
                    try
                    {
                        using (task)
                        {
                            var exec = task.Definition.Actions.OfType<ExecAction>().FirstOrDefault();
                            if (exec == null) continue;
                            list.Add(new StartupTask.Info
                            {
                                Name = task.Name,
                                Path = task.Path,
                                Author = task.Definition.RegistrationInfo.Author,
                                Enabled = task.Enabled,
                                LastRun = task.LastRunTime > new DateTime(2000, 1, 1) ? task.LastRunTime : (DateTime?)null,
                                Program = exec.Path,
                                Arguments = exec.Arguments,
                                Triggers = task.Definition.Triggers.Select(t => t.TriggerType.ToString()).ToList(),
                            });
                        }
                    }
                    catch (Exception) { }
                }
            }
            return list;
        }

        /// <summary>Turns the task at path on or off.</summary>
        public void SetEnabled(string path, bool on)
        {
            using (var ts = new TaskService())
            {
                var task = ts.GetTask(path) ?? throw new ArgumentException("No such task: " + path);
                using (task) task.Enabled = on;
            }
        }
    }
}
