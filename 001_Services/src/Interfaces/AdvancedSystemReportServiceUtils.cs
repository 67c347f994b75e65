/*
 * Gathers the entries of the system report: what starts with Windows (the Run and RunOnce values
 * of the user and the machine, the Startup folders), the installed services and the scheduled
 * tasks. A source that cannot be read is left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Services.AdvancedTools;
using Services.Definitions;

namespace Services.Interfaces
{
    public class AdvancedSystemReportServiceUtils
    {
        internal const string RunOnceKey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";

        public List<SystemItem> getAdvancedReportItems()
        {
            var items = StartupItems();
            items.AddRange(RunOnceItems());
            items.AddRange(ServiceItems());
            items.AddRange(TaskItems());
            return items;
        }

        /// <summary>The Run values of the user and the machine, and the Startup folders' files.</summary>
        public List<SystemItem> StartupItems()
        {
            var items = new List<SystemItem>();
            foreach (var s in new WindwsStartupOptimizerUtils(null).getStartupItemList())
            {
                bool folder = s.Type == StartupItemTypes.StartupPath;
                items.Add(new SystemItem
                {
                    Key = s.Path, DisplayName = s.Name, Value = s.File, Status = s.IsEnabled ? "Enabled" : "Disabled",
                    ExePath = folder ? s.File : WindwsStartupOptimizerUtils.ExePart(s.File),
                    Type = folder ? SystemItemType.StartupFolderItem : s.Path.StartsWith("HKLM") ? SystemItemType.RegistryStartupHKLM : SystemItemType.RegistryStartupHKCU,
                });
            }
            return items;
        }

        public List<SystemItem> RunOnceItems()
        {
            var items = new List<SystemItem>();
            RunOnce(items, Registry.CurrentUser, "HKCU", SystemItemType.RegistryRunOnceHKCU);
            RunOnce(items, Registry.LocalMachine, "HKLM", SystemItemType.RegistryRunOnceHKLM);
            return items;
        }

        public List<SystemItem> ServiceItems()
        {
            var items = new List<SystemItem>();
            try
            {
                foreach (var sc in ServiceController.GetServices())
                    using (sc)
                        items.Add(new SystemItem
                        {
                            Key = sc.ServiceName, DisplayName = sc.DisplayName, Value = sc.ServiceName, Status = sc.Status.ToString(),
                            ExePath = WindowsServicesToolsService.ImagePathOf(sc.ServiceName), Type = SystemItemType.Service,
                        });
            }
            catch (Exception) { }
            return items;
        }

        public List<SystemItem> TaskItems()
        {
            var items = new List<SystemItem>();
            try
            {
                using (var ts = new TaskService())
                    foreach (var task in ts.AllTasks)
                    {
                        var exec = task.Definition.Actions.OfType<ExecAction>().FirstOrDefault();
                        items.Add(new SystemItem
                        {
                            Key = task.Path, DisplayName = task.Name, Value = exec == null ? null : (exec.Path + " " + exec.Arguments).Trim(),
                            Status = task.Enabled ? task.State.ToString() : "Disabled",
                            ExePath = exec == null ? null : Environment.ExpandEnvironmentVariables(exec.Path ?? ""), Type = SystemItemType.ScheduledTask,
                        });
                    }
            }
            catch (Exception) { }
            return items;
        }

        private static void RunOnce(List<SystemItem> items, RegistryKey hive, string hiveName, SystemItemType type)
        {
            try
            {
                using (var key = hive.OpenSubKey(RunOnceKey, false))
                {
                    if (key == null) return;
                    foreach (var name in key.GetValueNames().Where(n => n.Length > 0))
                    {
                        var command = key.GetValue(name)?.ToString();
                        items.Add(new SystemItem
                        {
                            Key = hiveName + "\\" + RunOnceKey, DisplayName = name, Value = command, Status = "Enabled",
                            ExePath = string.IsNullOrWhiteSpace(command) ? null : WindwsStartupOptimizerUtils.ExePart(command), Type = type,
                        });
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
