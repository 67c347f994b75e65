/*
 * The system report service. Sending builds the report (with file hashes, and the text of the
 * report file the user attached, when there is one) and posts it to the product's system-report
 * endpoint; a report that was not taken throws. Saving writes one tab-separated line per entry.
 * Disabling: a startup entry is switched off the way the startup optimizer does it, a RunOnce
 * value is backed up into the registry backups and removed, a service is stopped and set to
 * Disabled, a scheduled task is disabled. An entry that cannot be changed is logged and skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Services.Definitions;
using Services.Interfaces;
using Services.Models;
using Services.Scanning;
using Services.Utils;
using Task = System.Threading.Tasks.Task;

namespace Services.AdvancedTools
{
    public class AdvancedSystemReportService : IAdvancedSystemReportService
    {
        private readonly ILog _logger;
        private readonly IStartupOptimizerWindowsService _startup;
        private readonly Func<List<SystemItem>> _items;

        public AdvancedSystemReportService(ILog logger, IStartupOptimizerWindowsService startup)
            : this(logger, startup, () => new AdvancedSystemReportServiceUtils().getAdvancedReportItems())
        {
        }

        public AdvancedSystemReportService(ILog logger, IStartupOptimizerWindowsService startup, Func<List<SystemItem>> items)
        {
            _logger = logger;
            _startup = startup;
            _items = items;
        }

        public Task SendReportAsync(string name, string email, string description, string reportFilePath)
        {
            return Task.Run(() =>
            {
                var report = SpywareReport.Build(_items(), name, email, description, true);
                string attached = null;
                if (!string.IsNullOrEmpty(reportFilePath) && File.Exists(reportFilePath)) attached = File.ReadAllText(reportFilePath);
                WeeklyReport.Post(Constants.FENNOLIN_API + Constants.FENNOLIN_API_SYS_REPORT, new { Type = "system", Report = report, Attached = attached }, null);
            });
        }

        public Task SaveReportAsync(string file, CancellationToken token)
        {
            return Task.Run(() =>
            {
                var lines = new List<string> { "Kind\tName\tData\tStatus\tFile" };
                lines.AddRange(_items().Select(i => string.Join("\t", i.Type, i.DisplayName ?? i.Value, i.Value, i.Status, i.ExePath)));
                token.ThrowIfCancellationRequested();
                File.WriteAllLines(file, lines);
            }, token);
        }

        public Task FixAsync(List<SystemItem> items, CancellationToken token)
        {
            return Task.Run(() =>
            {
                foreach (var item in items)
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        Disable(item);
                    }
                    catch (Exception e)
                    {
                        _logger?.Error("[System report] disabling " + item.DisplayName, e);
                    }
                }
            }, token);
        }

        private void Disable(SystemItem item)
        {
            switch (item.Type)
            {
                case SystemItemType.RegistryStartupHKCU:
                case SystemItemType.RegistryStartupHKLM:
                    _startup.DisableItemAsync(new StartupItem { Name = item.DisplayName, Path = item.Key, File = item.Value, Type = StartupItemTypes.Registry }).Wait();
                    break;
                case SystemItemType.StartupFolderItem:
                    _startup.DisableItemAsync(new StartupItem { Name = item.DisplayName, Path = item.Key, File = item.Value, Type = StartupItemTypes.StartupPath }).Wait();
                    break;
                case SystemItemType.RegistryRunOnceHKCU:
                case SystemItemType.RegistryRunOnceHKLM:
                    var full = (item.Key.StartsWith("HKLM") ? "HKEY_LOCAL_MACHINE" : "HKEY_CURRENT_USER") + item.Key.Substring(4);
                    RegistryExport.Export(new[] { new KeyValuePair<string, string>(full, item.DisplayName) },
                        Path.Combine(RegistryExport.BackupFolder, "SystemReport_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".reg"));
                    new RegistryRepairUtils(_logger).DeleteRegistryValue(full, item.DisplayName);
                    break;
                case SystemItemType.Service:
                    using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + item.Key, true))
                        key?.SetValue("Start", 4, RegistryValueKind.DWord);
                    using (var sc = new ServiceController(item.Key))
                        if (sc.Status != ServiceControllerStatus.Stopped) sc.Stop();
                    break;
                case SystemItemType.ScheduledTask:
                    using (var ts = new TaskService())
                    {
                        var task = ts.GetTask(item.Key);
                        if (task != null) task.Enabled = false;
                    }
                    break;
            }
        }
    }
}
