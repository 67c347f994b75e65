/*
 * The Windows startup list of the optimizer: the Run keys and Startup folders read through
 * WindwsStartupOptimizerUtils, and the scheduled tasks that run at logon or at boot. An entry is
 * switched off the way Windows itself does it, by a record under StartupApproved (first byte 3 =
 * off, 2 = on, then the time of the change), so the entry stays in place and comes back as it was.
 * Removing deletes the Run value or the Startup-folder file (a copy of the file is kept by the
 * files repository first) or the task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Services.Definitions;
using Services.Interfaces;
using Services.Models;
using Task = System.Threading.Tasks.Task;

namespace Services.StartupOptimizer
{
    public class StartupOptimizerWindowsService : IStartupOptimizerWindowsService
    {
        private readonly ILog _logger;
        private readonly IStartupOptimizerFilesRepository _files;
        private readonly RegistryKey _user, _machine;
        private readonly string _userFolder, _commonFolder;
        private readonly bool _withTasks;

        public StartupOptimizerWindowsService(ILog logger, IStartupOptimizerFilesRepository files)
            : this(logger, files, Registry.CurrentUser, Registry.LocalMachine,
                Environment.GetFolderPath(Environment.SpecialFolder.Startup), Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), true)
        {
        }

        /// <summary>Works on the given hives and Startup folders; scheduled tasks only when withTasks.</summary>
        public StartupOptimizerWindowsService(ILog logger, IStartupOptimizerFilesRepository files, RegistryKey user, RegistryKey machine, string userFolder, string commonFolder, bool withTasks)
        {
            _logger = logger;
            _files = files;
            _user = user;
            _machine = machine;
            _userFolder = userFolder;
            _commonFolder = commonFolder;
            _withTasks = withTasks;
        }

        public Task<IEnumerable<StartupItem>> GetItemsAsync()
        {
            return Task.Run(() =>
            {
                var items = new WindwsStartupOptimizerUtils(_logger, _user, _machine, _userFolder, _commonFolder).getStartupItemList();
                if (_withTasks) items.AddRange(LogonTasks());
                return (IEnumerable<StartupItem>)items;
            });
        }

        public Task EnableItemAsync(StartupItem item)
        {
            return Task.Run(() => Switch(item, true));
        }

        public Task DisableItemAsync(StartupItem item)
        {
            return Task.Run(() => Switch(item, false));
        }

        public Task DeleteItemAsyc(StartupItem item)
        {
            return Task.Run(() =>
            {
                try
                {
                    switch (item.Type)
                    {
                        case StartupItemTypes.Registry:
                            using (var key = HiveOf(item).OpenSubKey(KeyPathOf(item), true))
                                key?.DeleteValue(item.Name, false);
                            break;
                        case StartupItemTypes.StartupPath:
                            if (File.Exists(item.File))
                            {
                                _files?.Store(item.File);
                                File.Delete(item.File);
                            }
                            break;
                        case StartupItemTypes.ScheduledTask:
                            using (var ts = new TaskService())
                                ts.GetTask(item.Path)?.Folder.DeleteTask(item.Name, false);
                            return;
                    }
                    using (var approved = HiveOf(item).OpenSubKey(WindwsStartupOptimizerUtils.ApprovedKey + ApprovedListOf(item), true))
                        approved?.DeleteValue(ApprovedNameOf(item), false);
                }
                catch (Exception e)
                {
                    _logger?.Error("Removing startup item " + item.Name, e);
                }
            });
        }

        private void Switch(StartupItem item, bool on)
        {
            try
            {
                if (item.Type == StartupItemTypes.ScheduledTask)
                {
                    using (var ts = new TaskService())
                    {
                        var task = ts.GetTask(item.Path);
                        if (task != null) task.Enabled = on;
                    }
                    return;
                }
                var record = new byte[12];
                record[0] = (byte)(on ? 2 : 3);
                if (!on) BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(record, 4);
                using (var approved = HiveOf(item).CreateSubKey(WindwsStartupOptimizerUtils.ApprovedKey + ApprovedListOf(item)))
                    approved.SetValue(ApprovedNameOf(item), record, RegistryValueKind.Binary);
            }
            catch (Exception e)
            {
                _logger?.Error((on ? "Enabling" : "Disabling") + " startup item " + item.Name, e);
            }
        }

        // Path is "HKCU\<run key>" for a Run value and the folder for a Startup-folder file.
        private RegistryKey HiveOf(StartupItem item)
        {
            if (item.Type == StartupItemTypes.StartupPath)
                return string.Equals(item.Path, _commonFolder, StringComparison.OrdinalIgnoreCase) ? _machine : _user;
            return (item.Path ?? "").StartsWith("HKLM", StringComparison.OrdinalIgnoreCase) ? _machine : _user;
        }

        private static string KeyPathOf(StartupItem item)
        {
            var path = item.Path ?? "";
            int slash = path.IndexOf('\\');
            return slash < 0 ? path : path.Substring(slash + 1);
        }

        private static string ApprovedListOf(StartupItem item)
        {
            if (item.Type == StartupItemTypes.StartupPath) return "StartupFolder";
            return KeyPathOf(item).IndexOf("WOW6432Node", StringComparison.OrdinalIgnoreCase) >= 0 ? "Run32" : "Run";
        }

        private static string ApprovedNameOf(StartupItem item)
        {
            return item.Type == StartupItemTypes.StartupPath ? Path.GetFileName(item.File) : item.Name;
        }

        // Tasks with a logon or boot trigger, except Microsoft's own.
        private IEnumerable<StartupItem> LogonTasks()
        {
            var items = new List<StartupItem>();
            try
            {
                using (var ts = new TaskService())
                {
                    foreach (var task in ts.AllTasks)
                    {
                        if (task.Path.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase)) continue;
                        if (!task.Definition.Triggers.Any(t => t is LogonTrigger || t is BootTrigger)) continue;
                        var exec = task.Definition.Actions.OfType<ExecAction>().FirstOrDefault();
                        items.Add(new StartupItem
                        {
                            Name = task.Name,
                            Path = task.Path,
                            File = exec == null ? null : Environment.ExpandEnvironmentVariables(exec.Path ?? ""),
                            Publisher = string.IsNullOrWhiteSpace(task.Definition.RegistrationInfo.Author) ? "N/A" : task.Definition.RegistrationInfo.Author,
                            Details = task.Definition.RegistrationInfo.Description,
                            IsEnabled = task.Enabled,
                            Type = StartupItemTypes.ScheduledTask,
                        });
                    }
                }
            }
            catch (Exception e)
            {
                _logger?.Error("Reading startup tasks", e);
            }
            return items;
        }
    }
}
