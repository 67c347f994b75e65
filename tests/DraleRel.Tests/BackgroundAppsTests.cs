using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Services.BackgroundApps;
using Services.Bloatware;
using Services.Uninstaller;
using Services.Usage;
using Xunit;

namespace DraleRel.Tests
{
    /* The Bloatware Remover's and Background Apps' lists, built from programs and processes the tests make. */
    public class BackgroundAppsTests
    {
        public BackgroundAppsTests() { TestData.Isolate(); }

        static string AddEntry(string name, string publisher, string folder)
        {
            var key = UninstallerService.UninstallKey + @"\DraleRelTests_" + Guid.NewGuid().ToString("N");
            using (var k = Registry.CurrentUser.CreateSubKey(key))
            {
                k.SetValue("DisplayName", name);
                k.SetValue("Publisher", publisher);
                k.SetValue("UninstallString", "\"" + Path.Combine(folder, "uninstall.exe") + "\"");
                k.SetValue("InstallLocation", folder);
            }
            return key;
        }

        [Fact]
        public void BloatwareListHoldsTrialsAndMakerUtilitiesOnly()
        {
            var tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            var folder = TestData.NewFolder();
            File.WriteAllBytes(Path.Combine(folder, "assist.exe"), new byte[1000]);
            var keys = new[]
            {
                AddEntry("McAfee LiveSafe " + tag, "McAfee, LLC", TestData.NewFolder()),
                AddEntry("Dell SupportAssist " + tag, "Dell Inc.", folder),
                AddEntry("Photo Editor " + tag, "Dell Inc.", TestData.NewFolder()),
                AddEntry("SupportAssist Clone " + tag, "Dellware", TestData.NewFolder()),
            };
            try
            {
                var svc = new BloatwareService { StartupFiles = () => new List<string> { LastUsedRules.NormalizePath(Path.Combine(folder, "assist.exe")) } };
                var found = svc.Scan().Where(a => a.Name.EndsWith(tag)).OrderBy(a => a.Name).ToList();

                Assert.Equal(new[] { "Dell SupportAssist " + tag, "McAfee LiveSafe " + tag }, found.Select(a => a.Name).ToArray());
                var maker = found[0];
                Assert.Equal("maker", maker.Group);
                Assert.Equal("PC maker", maker.Source);
                Assert.Equal(1000, maker.SizeBytes);
                Assert.True(maker.StartsWithWindows);
                Assert.False(maker.IsStore);
                Assert.Null(maker.LastUsed);
                Assert.Equal("trials", found[1].Group);
                Assert.False(found[1].StartsWithWindows);
            }
            finally
            {
                foreach (var k in keys) Registry.CurrentUser.DeleteSubKeyTree(k, false);
            }
        }

        [Fact]
        public void CopiesOfOneProgramGroupIntoOneRow()
        {
            var a = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
            var b = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
            try
            {
                var row = new BackgroundAppsService().List(true).FirstOrDefault(x => x.Pids.Contains(a.Id));
                Assert.NotNull(row);
                Assert.Contains(b.Id, row.Pids);
                // two copies with no window: one is in use, the other is a leftover
                Assert.True(row.Instances >= 2);
                Assert.Equal(row.Instances - 1, row.Leftovers);
                Assert.NotNull(row.RunningSince);
                Assert.Null(row.NeverTouch);

                // a copy started by the other is one of its processes, not a copy of its own
                var tree = BackgroundAppsService.Build(row.ExePath, new List<Process> { a, b }, new Dictionary<int, int> { { b.Id, a.Id } }, false);
                Assert.Equal(1, tree.Instances);
                Assert.Equal(0, tree.Leftovers);
                Assert.Equal(2, tree.Pids.Count);
            }
            finally
            {
                foreach (var p in new[] { a, b }) { try { p.Kill(); } catch (Exception) { } p.Dispose(); }
            }
        }

        [Theory]
        [InlineData(@"C:\Program Files\Windows Defender\MsMpEng.exe", "security")]
        [InlineData(@"C:\Program Files\DraleRel\DraleRel.exe", "dralerel")]
        [InlineData(@"C:\Windows\System32\DriverStore\FileRepository\x\helper.exe", "driver")]
        [InlineData(@"C:\Program Files\NVIDIA\NVDisplay.Container.exe", "driver")]
        [InlineData(@"C:\Apps\Tool\tool.exe", null)]
        public void ProtectedProgramsAreNeverTouched(string exe, string reason)
        {
            Assert.Equal(reason, BackgroundAppsService.NeverTouchReason(exe));
        }

        [Fact]
        public void KeepListMatchesPathsAndBareNames()
        {
            var keep = new List<string> { @"C:\Apps\Sync\sync.exe", "player.exe" };
            Assert.True(TouchRules.OnKeepList(keep, @"c:\apps\sync\SYNC.exe"));
            Assert.True(TouchRules.OnKeepList(keep, @"D:\Media\player.exe"));
            Assert.False(TouchRules.OnKeepList(keep, @"C:\Apps\Other\sync.exe"));
            Assert.False(TouchRules.OnKeepList(null, @"C:\Apps\Sync\sync.exe"));
        }
    }
}
