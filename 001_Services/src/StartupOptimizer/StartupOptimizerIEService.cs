/*
 * The add-ons of Internet Explorer: the browser helper objects (64- and 32-bit lists) and the
 * toolbars, each named by its COM class. Switching one off is done as Internet Explorer's own
 * add-on manager does it, with Flags 1 under the user's Ext\Settings\{class}; switching on clears
 * it. Removal deletes the add-on's registration (administrator rights needed).
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Win32;
using Services.Definitions;
using Services.Interfaces;
using Services.Interfaces.StartupOptimizer;
using Services.Models;

namespace Services.StartupOptimizer
{
    public class StartupOptimizerIEService : IStartupOptimizerIEService
    {
        private const string BhoKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects";
        private const string BhoKey32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects";
        private const string ToolbarKey = @"SOFTWARE\Microsoft\Internet Explorer\Toolbar";
        private const string SettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Ext\Settings\";
        private readonly ILog _logger;
        private readonly RegistryKey _user, _machine, _classes;

        public StartupOptimizerIEService(ILog logger) : this(logger, Registry.CurrentUser, Registry.LocalMachine, Registry.ClassesRoot)
        {
        }

        public StartupOptimizerIEService(ILog logger, RegistryKey user, RegistryKey machine, RegistryKey classes)
        {
            _logger = logger;
            _user = user;
            _machine = machine;
            _classes = classes;
        }

        public Task<IEnumerable<StartupItem>> GetItemsAsync()
        {
            return Task.Run(() =>
            {
                var items = new List<StartupItem>();
                try
                {
                    foreach (var list in new[] { BhoKey, BhoKey32 })
                        using (var key = _machine.OpenSubKey(list, false))
                            if (key != null)
                                foreach (var clsid in key.GetSubKeyNames()) items.Add(ItemOf(clsid, "HKLM\\" + list + "\\" + clsid));
                    using (var key = _machine.OpenSubKey(ToolbarKey, false))
                        if (key != null)
                            foreach (var clsid in key.GetValueNames()) if (clsid.StartsWith("{")) items.Add(ItemOf(clsid, "HKLM\\" + ToolbarKey));
                }
                catch (Exception e)
                {
                    _logger?.Error("Reading Internet Explorer add-ons", e);
                }
                return (IEnumerable<StartupItem>)items;
            });
        }

        public Task EnableItemAsync(StartupItem item)
        {
            return Task.Run(() => SetFlags(item, 0));
        }

        public Task DisableItemAsync(StartupItem item)
        {
            return Task.Run(() => SetFlags(item, 1));
        }

        public Task DeleteItemAsyc(StartupItem item)
        {
            return Task.Run(() =>
            {
                try
                {
                    var path = item.Path.Substring("HKLM\\".Length);
                    if (path == ToolbarKey)
                        using (var key = _machine.OpenSubKey(ToolbarKey, true)) key?.DeleteValue(item.Id, false);
                    else _machine.DeleteSubKeyTree(path, false);
                }
                catch (Exception e)
                {
                    _logger?.Error("Removing Internet Explorer add-on " + item.Name, e);
                }
            });
        }

        private StartupItem ItemOf(string clsid, string path)
        {
            string name = null, file = null;
            using (var cls = _classes.OpenSubKey(@"CLSID\" + clsid, false))
            {
                name = cls?.GetValue("") as string;
                using (var server = cls?.OpenSubKey("InprocServer32", false))
                    file = server?.GetValue("") as string;
            }
            int flags = 0;
            using (var settings = _user.OpenSubKey(SettingsKey + clsid, false))
                if (settings?.GetValue("Flags") is int f) flags = f;
            return new StartupItem
            {
                Id = clsid,
                Name = string.IsNullOrWhiteSpace(name) ? clsid : name,
                Path = path,
                File = file == null ? null : Environment.ExpandEnvironmentVariables(file),
                IconPath = file == null ? null : Environment.ExpandEnvironmentVariables(file),
                Publisher = "N/A",
                IsEnabled = (flags & 1) == 0,
                Type = StartupItemTypes.BrowserExtension,
            };
        }

        private void SetFlags(StartupItem item, int flags)
        {
            try
            {
                using (var settings = _user.CreateSubKey(SettingsKey + item.Id))
                    settings.SetValue("Flags", flags, RegistryValueKind.DWord);
            }
            catch (Exception e)
            {
                _logger?.Error("Switching Internet Explorer add-on " + item.Name, e);
            }
        }
    }
}
