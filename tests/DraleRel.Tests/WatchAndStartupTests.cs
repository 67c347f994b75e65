using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Services;
using Microsoft.Win32;
using Services.Blocker;
using Services.Rescue;
using Services.StartupManager;
using Services.TrustRating;
using Services.Utils;
using Xunit;

namespace DraleRel.Tests
{
    public class WatchAndStartupTests
    {
        public WatchAndStartupTests() { TestData.Isolate(); }

        [Fact]
        public void ParentOfTheCurrentProcessIsRead()
        {
            var me = Process.GetCurrentProcess().Id;
            var parent = ParentProcess.ParentId(me);
            Assert.NotNull(parent);
            Assert.NotEqual(me, parent.Value);
            var text = ParentProcess.StartedByText(new BlockerAlertRequest { Pid = me });
            Assert.StartsWith("Started by ", text);
            Assert.Equal("Started by " + ParentProcess.ParentName(me), text);
        }

        [Fact]
        public void UnknownOrMissingProcessesHaveNoStartedByLine()
        {
            Assert.Null(ParentProcess.StartedByText(new BlockerAlertRequest { Pid = 0 }));
            Assert.Null(ParentProcess.StartedByText(null));
            Assert.Null(ParentProcess.ParentId(int.MaxValue));
        }

        static ExtensionChange.State Ext(string id, string owner, string update, params string[] perms)
        {
            return new ExtensionChange.State { Key = "Chrome|Default|" + id, Name = id, Owner = owner, UpdateUrl = update, Permissions = perms.ToList() };
        }

        [Fact]
        public void ExtensionWatchReportsRiskyChangesSinceTheLastCheck()
        {
            var file = Path.Combine(TestData.NewFolder(), "watch.json");
            var watch = new ExtensionChangeWatch(file);
            // The first check only records.
            Assert.Empty(watch.Check(new List<ExtensionChange.State> { Ext("a", "me@x", null, "tabs"), Ext("b", "b@x", null), Ext("c", null, null) }));

            var changes = new ExtensionChangeWatch(file).Check(new List<ExtensionChange.State>
            {
                Ext("a", "me@x", null, "tabs", "<all_urls>", "storage"),
                Ext("b", "other@y", "https://upd.example/x.xml"),
                Ext("c", "first@z", null),
                Ext("d", "new@x", "https://u", "<all_urls>"),
            });

            Assert.Equal(new[] { "Chrome|Default|a", "Chrome|Default|b" }, changes.Select(c => c.After.Key));
            Assert.Equal(new[] { "<all_urls>" }, changes[0].NewBroadPermissions);
            Assert.False(changes[0].OwnerChanged);
            Assert.Equal("New permissions: <all_urls>", changes[0].Summary);
            Assert.True(changes[1].OwnerChanged);
            Assert.True(changes[1].UpdateUrlChanged);
            Assert.Equal("Owner: b@x → other@y · Updates now come from https://upd.example/x.xml", changes[1].Summary);

            // The latest list is the new baseline.
            Assert.Empty(new ExtensionChangeWatch(file).Check(new List<ExtensionChange.State> { Ext("d", "new@x", "https://u", "<all_urls>") }));
        }

        [Fact]
        public void ExtensionWatchStartsOverWhenItsFileIsUnreadable()
        {
            var file = Path.Combine(TestData.NewFolder(), "watch.json");
            File.WriteAllText(file, "{not json");
            Assert.Empty(new ExtensionChangeWatch(file).Check(new List<ExtensionChange.State> { Ext("a", null, null, "<all_urls>") }));
            Assert.Contains("Chrome|Default|a", File.ReadAllText(file));
        }
            static string TestKey() { return @"Software\DraleRelTests\" + Guid.NewGuid().ToString("N"); }

        [Fact]
        public void StartupServicesAreListedAndSwitchedWithARescueRecord()
        {
            var keyPath = TestKey();
            try
            {
                using (var root = Registry.CurrentUser.CreateSubKey(keyPath))
                {
                    void Add(string name, int type, int start, string image, string display = null)
                    {
                        using (var k = root.CreateSubKey(name))
                        {
                            k.SetValue("Type", type, RegistryValueKind.DWord);
                            k.SetValue("Start", start, RegistryValueKind.DWord);
                            k.SetValue("ImagePath", image);
                            if (display != null) k.SetValue("DisplayName", display);
                        }
                    }
                    Add("Updater", 0x10, 2, "\"/opt/Vendor/updater.exe\" -service", "Vendor Updater");
                    Add("Sync", 0x20, 3, "/opt/Sync/sync.exe");
                    Add("SomeDriver", 0x1, 0, "/opt/drv.sys");
                    Add("DraleRelUninstaller", 0x10, 2, "/opt/DraleRel/SydeFen.exe");

                    var list = StartupServices.List(root);
                    // Mono's registry keeps key names in lower case.
                    Assert.Equal(new[] { "DraleRelUninstaller", "Sync", "Vendor Updater" }, list.Select(s => s.DisplayName), StringComparer.OrdinalIgnoreCase);
                    var updater = list.Single(s => s.Name.Equals("Updater", StringComparison.OrdinalIgnoreCase));
                    Assert.Equal("/opt/Vendor/updater.exe", updater.Path);
                    Assert.True(updater.StartsWithWindows);
                    Assert.Equal("Starts with Windows", updater.StartText);
                    Assert.False(list.Single(s => s.Name.Equals("Sync", StringComparison.OrdinalIgnoreCase)).StartsWithWindows);
                    Assert.True(list.Single(s => s.Name.Equals("DraleRelUninstaller", StringComparison.OrdinalIgnoreCase)).IsOurs);

                    var rescue = new RescueCenter(TestData.NewFolder());
                    Assert.Null(StartupSwitches.SetService(rescue, updater, false));
                    Assert.False(updater.StartsWithWindows);
                    using (var k = root.OpenSubKey("Updater")) Assert.Equal(3, k.GetValue("Start"));

                    var entry = rescue.List().Single();
                    Assert.Empty(rescue.Undo(entry.Id));
                    using (var k = root.OpenSubKey("Updater")) Assert.Equal(2, k.GetValue("Start"));
                }
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(keyPath, false); }
        }

        [Fact]
        public void ServiceSwitchReportsAKeyItCannotWrite()
        {
            var s = new StartupServiceItem { DisplayName = "Gone", KeyPath = @"HKEY_NOWHERE\x", StartsWithWindows = true };
            var err = StartupSwitches.SetService(null, s, false);
            Assert.StartsWith("Gone could not be changed", err);
            Assert.True(s.StartsWithWindows);
        }

        [Fact]
        public void ShellMenuEntriesAreReadFromTheRegistryAndBlocked()
        {
            var keyPath = TestKey();
            var dir = TestData.NewFolder();
            var dll = Path.Combine(dir, "menu.dll");
            File.WriteAllText(dll, "x");
            const string a = "{11111111-2222-3333-4444-555555555555}", b = "{66666666-7777-8888-9999-000000000000}";
            try
            {
                var reg = new RealRegistryTree(keyPath);
                reg.SetValue("HKLM", @"Software\Classes\*\shellex\ContextMenuHandlers\Menu Tool", "", a, RegistryValueKind.String);
                reg.SetValue("HKLM", @"Software\Classes\CLSID\" + a + @"\InprocServer32", "", dll, RegistryValueKind.String);
                reg.SetValue("HKCU", @"Software\Classes\Directory\Background\shellex\ContextMenuHandlers\" + b, "", "", RegistryValueKind.String);
                reg.SetValue("HKCU", @"Software\Classes\CLSID\" + b, "", "Old Share", RegistryValueKind.String);
                reg.SetValue("HKCU", @"Software\Classes\CLSID\" + b + @"\InprocServer32", "", Path.Combine(dir, "gone.dll"), RegistryValueKind.String);
                // Not a class id: skipped.
                reg.SetValue("HKLM", @"Software\Classes\Drive\shellex\ContextMenuHandlers\Junk", "", "not-a-guid", RegistryValueKind.String);

                Func<string, TrustResult> rate = f => new TrustResult { Level = TrustLevel.Unknown };
                var entries = ShellMenu.ForTab(ShellMenu.Read(reg, null, rate, null, true));
                Assert.Equal(new[] { "Menu Tool", "Old Share" }, entries.Select(e => e.Name), StringComparer.OrdinalIgnoreCase);
                var tool = entries[0];
                Assert.Equal(dll, tool.File);
                Assert.Equal("HKLM", tool.Root);
                Assert.False(tool.FileMissing);
                Assert.NotNull(tool.Trust);
                Assert.Equal("Files", ShellMenu.WhereText(tool));
                var old = entries[1];
                Assert.True(old.FileMissing);
                Assert.Null(old.Trust);
                Assert.Equal("Missing", ShellMenu.BadgeToken(old));
                Assert.Equal("Folder background", ShellMenu.WhereText(old));

                var rescue = new RescueCenter(TestData.NewFolder());
                Assert.Null(ShellMenu.SetOff(reg, tool, true, rescue));
                Assert.True(ShellMenu.Read(reg, null, rate, null, false).Single(e => e.Clsid == a).Off);
                Assert.Empty(rescue.Undo(rescue.List().Single().Id));
                Assert.False(ShellMenu.Read(reg, null, rate, null, false).Single(e => e.Clsid == a).Off);
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(keyPath, false); }
        }

        [Fact]
        public void ScheduledTasksLeaveWindowsOwnOutAndSayWhatStartsThem()
        {
            var tasks = new List<StartupTask.Info>
            {
                new StartupTask.Info { Name = "Defrag", Path = @"\Microsoft\Windows\Defrag", Program = "defrag.exe" },
                new StartupTask.Info { Name = "Vendor Update", Path = @"\Vendor Update", Program = "\"/opt/v/up.exe\"", Arguments = " /check ", Enabled = true, Triggers = { "Logon", "Daily", "Daily" } },
                new StartupTask.Info { Name = "DraleRel Scheduled Scan", Path = @"\DraleRel Scheduled Scan", Program = "/opt/DraleRel/DraleRel.exe", Triggers = { "Custom" } },
            };
            var list = ScheduledTasks.List(tasks, p => p.Contains("up.exe") ? new TrustResult { Level = TrustLevel.Signed, Publisher = "Vendor" } : null);
            Assert.Equal(new[] { "DraleRel Scheduled Scan", "Vendor Update" }, list.Select(t => t.Task.Name));
            var up = list[1];
            Assert.Equal("/opt/v/up.exe /check", up.Command);
            Assert.Equal("Vendor", up.Publisher);
            Assert.Equal(TrustLevel.Signed, up.Trust);
            Assert.False(up.IsOurs);
            Assert.True(list[0].IsOurs);
            Assert.Equal(TrustLevel.Unknown, list[0].Trust);
            Assert.Equal("At log on · Daily", ScheduledTasks.TriggerSummary(up.Task));
            Assert.Equal("On a condition", ScheduledTasks.TriggerSummary(list[0].Task));
        }

        [Fact]
        public void TaskSwitchFailureIsReportedAndLeavesTheTaskAsItWas()
        {
            // Without the Windows task service the switch cannot be written.
            var t = ScheduledTasks.List(new[] { new StartupTask.Info { Name = "Nope", Path = @"\Nope-" + Guid.NewGuid().ToString("N"), Program = "x.exe", Enabled = true } }, null)[0];
            var rescue = new RescueCenter(TestData.NewFolder());
            var err = ScheduledTasks.SetEnabled(new RealTaskSource(), t, false, rescue);
            Assert.StartsWith("Nope could not be changed", err);
            Assert.True(t.Enabled);
            Assert.Empty(rescue.List());
        }
    }
}
