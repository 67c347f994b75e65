using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Services;
using Services.Interfaces.Uninstaller;
using Services.Model.Uninstaller;
using Services.Uninstaller;
using Xunit;

namespace DraleRel.Tests
{
    public class UninstallerTests
    {
        const string Publisher = "DraleRelTests";

        public UninstallerTests() { TestData.Isolate(); }

        /// <summary>An uninstall entry under the current user's Uninstall key, with its program folder and a settings key.</summary>
        sealed class FakeApp : IDisposable
        {
            public readonly string Name = "App" + Guid.NewGuid().ToString("N").Substring(0, 12);
            public readonly string KeyName = "DraleRelTests_" + Guid.NewGuid().ToString("N");
            public readonly string Folder;

            public FakeApp(string uninstallString = null)
            {
                Folder = Path.Combine(TestData.NewFolder(), Name);
                Directory.CreateDirectory(Path.Combine(Folder, "bin"));
                File.WriteAllBytes(Path.Combine(Folder, "bin", "app.exe"), new byte[100]);
                File.WriteAllBytes(Path.Combine(Folder, "readme.txt"), new byte[20]);
                using (var k = Registry.CurrentUser.CreateSubKey(UninstallerService.UninstallKey + "\\" + KeyName))
                {
                    k.SetValue("DisplayName", Name + " 2.1 (x64)");
                    k.SetValue("DisplayVersion", "2.1");
                    k.SetValue("Publisher", Publisher);
                    k.SetValue("InstallLocation", Folder);
                    k.SetValue("DisplayIcon", "\"" + Path.Combine(Folder, "bin", "app.exe") + "\",0");
                    k.SetValue("UninstallString", uninstallString ?? "\"" + Path.Combine(Folder, "uninst.exe") + "\" /S");
                    k.SetValue("InstallDate", "20240131");
                    k.SetValue("EstimatedSize", 3, RegistryValueKind.DWord);
                }
                using (var k = Registry.CurrentUser.CreateSubKey(@"Software\" + Publisher + "\\" + Name))
                    k.SetValue("Theme", "dark");
            }

            public void RemoveEntry() { Registry.CurrentUser.DeleteSubKeyTree(UninstallerService.UninstallKey + "\\" + KeyName, false); }

            public void Dispose()
            {
                RemoveEntry();
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\" + Publisher + "\\" + Name, false);
            }
        }

        [Fact]
        public void RemovedAppIsNoLongerListedAndItsLeftoversAreFound()
        {
            using (var fake = new FakeApp())
            {
                var svc = new UninstallerService(null);
                var app = svc.GetInstalledApps().Single(a => a.Name == fake.Name + " 2.1 (x64)");
                Assert.Equal(Publisher, app.Publisher);
                Assert.Equal(fake.Folder, app.Path);
                Assert.Equal(3 * 1024, app.Size);
                Assert.Equal(new DateTime(2024, 1, 31), app.InstallDate);
                Assert.Equal(Path.Combine(fake.Folder, "bin", "app.exe"), app.IconPath);
                // a second read gives an equal model, which the service's list diff relies on
                Assert.Contains(app, svc.GetInstalledApps());
                svc.SetAppExiles(app);

                fake.RemoveEntry();
                Assert.DoesNotContain(app, svc.GetInstalledApps());

                var files = svc.ScanUninstalledApp(app);
                var fix = Assert.Single(files);
                Assert.Equal(fake.Folder, fix.FolderName);
                Assert.Equal(2u, fix.nFilesNumber);
                Assert.Equal(120ul, fix.nFileSize);
                Assert.True(fix.IncludeSubFolders);

                var keys = svc.ScanAppRegistryLeftovers(app, null, true, false);
                Assert.Equal(new[] { @"HKEY_CURRENT_USER\Software\" + Publisher + "\\" + fake.Name }, keys);
            }
        }

        [Fact]
        public void LeftoversAlsoComeFromDataFoldersAndRecordedExecutables()
        {
            using (var fake = new FakeApp())
            {
                var svc = new UninstallerService(null);
                var app = svc.GetInstalledApps().Single(a => a.Name.StartsWith(fake.Name));
                // the executable sits below the install folder, which covers it
                svc.SetAppExiles(app);
                var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Publisher, fake.Name);
                Directory.CreateDirectory(data);
                File.WriteAllText(Path.Combine(data, "settings.ini"), "x");
                try
                {
                    Directory.Delete(Path.Combine(fake.Folder, "bin"), true);
                    var folders = svc.ScanUninstalledApp(app).Select(f => f.FolderName).ToList();
                    Assert.Equal(new[] { fake.Folder, data }.OrderBy(f => f), folders.OrderBy(f => f));

                    Directory.Delete(fake.Folder, true);
                    Assert.Equal(new[] { data }, svc.ScanUninstalledApp(app).Select(f => f.FolderName));
                }
                finally { Directory.Delete(data, true); }
            }
        }

        [Fact]
        public void FailedUninstallerWithForcedRemovalRemovesEntryAndLeftovers()
        {
            using (var fake = new FakeApp())
            {
                var svc = new UninstallerService(null);
                var app = svc.GetInstalledApps().Single(a => a.Name.StartsWith(fake.Name));
                var events = new List<UninstallAppsProgressUpdatedEventArgs>();
                svc.UninstallAppsProgressUpdated += (s, e) => { lock (events) events.Add(e); };
                bool asked = false;

                // the uninstaller named by the entry does not exist, so it cannot start
                svc.UninstallApps(new List<InstalledAppModel> { app }, Operation.Uninstall, UninstallOperationType.FullUninstall,
                    System.Threading.CancellationToken.None, null, null, () => asked = true).Wait();

                Assert.True(asked);
                Assert.DoesNotContain(app, svc.GetInstalledApps());
                var states = events.Select(e => e.Status).Distinct().ToList();
                Assert.Equal(new[] { UninstallAppStatus.Uninstalling, UninstallAppStatus.Uninstalled, UninstallAppStatus.Cleaning, UninstallAppStatus.CleaningFile }, states.ToArray());
                Assert.Single(events.Single(e => e.Status == UninstallAppStatus.Cleaning).FileFixes);
                Assert.True(events.Where(e => e.Status == UninstallAppStatus.CleaningFile).All(e => e.CleanOnly));
                Assert.False(Directory.Exists(fake.Folder));
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\" + Publisher + "\\" + fake.Name))
                    Assert.Null(k);
            }
        }

        [Fact]
        public void DefaultUninstallerThatFailsKeepsEntryAndAsksNothing()
        {
            using (var fake = new FakeApp())
            {
                var svc = new UninstallerService(null);
                var app = svc.GetInstalledApps().Single(a => a.Name.StartsWith(fake.Name));
                var events = new List<UninstallAppStatus>();
                svc.UninstallAppsProgressUpdated += (s, e) => events.Add(e.Status);

                svc.UninstallApps(new List<InstalledAppModel> { app }, Operation.Uninstall, UninstallOperationType.DefaultUninstller,
                    System.Threading.CancellationToken.None, null, null, () => throw new InvalidOperationException()).Wait();

                Assert.Equal(new[] { UninstallAppStatus.Uninstalling, UninstallAppStatus.UninstallingFailed }, events.ToArray());
                Assert.Contains(app, svc.GetInstalledApps());
                Assert.True(Directory.Exists(fake.Folder));
                // no modify or repair command: those operations fail at once
                Assert.False(app.CanModify);
                Assert.False(app.CanRepair);
            }
        }

        [Fact]
        public void ForcedUninstallRemovesOnlyTheEntryInThatPlace()
        {
            using (var fake = new FakeApp())
            {
                var svc = new UninstallerService(null);
                var app = svc.GetInstalledApps().Single(a => a.Name.StartsWith(fake.Name));
                Assert.False(svc.Uninstall(Path.Combine(fake.Folder, "elsewhere"), null, app.Name));
                Assert.Contains(app, svc.GetInstalledApps());
                Assert.True(svc.Uninstall(app.Path, app.RealUninstallPath, app.Name));
                Assert.DoesNotContain(app, svc.GetInstalledApps());
                // the files stay
                Assert.True(File.Exists(Path.Combine(fake.Folder, "readme.txt")));
            }
        }

        [Fact]
        public void EntriesTheProgramsListHidesAreLeftOut()
        {
            var key = @"Software\DraleRelTests\" + Guid.NewGuid().ToString("N");
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(key))
                {
                    k.SetValue("DisplayName", "Hidden");
                    Assert.Null(UninstallerService.ReadApp(k));           // no uninstall command
                    k.SetValue("UninstallString", "x.exe");
                    k.SetValue("SystemComponent", 1, RegistryValueKind.DWord);
                    Assert.Null(UninstallerService.ReadApp(k));
                    k.SetValue("SystemComponent", 0, RegistryValueKind.DWord);
                    k.SetValue("ParentKeyName", "Office");
                    Assert.Null(UninstallerService.ReadApp(k));
                    k.DeleteValue("ParentKeyName");
                    Assert.NotNull(UninstallerService.ReadApp(k));
                }
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(key, false); }
        }

        [Fact]
        public void InstallerEntriesGetInstallerCommands()
        {
            var key = @"Software\DraleRelTests\" + Guid.NewGuid().ToString("N");
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(key))
                {
                    k.SetValue("DisplayName", "Tool");
                    k.SetValue("UninstallString", "MsiExec.exe /I{12345678-1234-1234-1234-123456789ABC}");
                    k.SetValue("WindowsInstaller", 1, RegistryValueKind.DWord);
                    k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    var app = UninstallerService.ReadApp(k);
                    Assert.Equal("/X{12345678-1234-1234-1234-123456789ABC}", app.UninstallInfo.UninstallParams);
                    Assert.Equal("/fa{12345678-1234-1234-1234-123456789ABC}", app.RepairInfo.UninstallParams);
                    Assert.True(app.CanRepair);
                    Assert.False(app.CanModify);
                }
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(key, false); }
        }

        [Theory]
        [InlineData("\"C:\\P F\\un.exe\" /S", "C:\\P F\\un.exe", "/S")]
        [InlineData("C:\\P F\\un.exe --remove", "C:\\P F\\un.exe", "--remove")]
        [InlineData("rundll32 setup.dll,Remove", "rundll32", "setup.dll,Remove")]
        public void CommandLinesSplitIntoExeAndArguments(string line, string exe, string args)
        {
            var info = UninstallExeInfo.Parse(line);
            Assert.Equal(exe, info.UninstallExePath);
            Assert.Equal(args, info.UninstallParams);
        }

        [Fact]
        public void RightClickedFileFindsTheProgramItBelongsTo()
        {
            var root = TestData.NewFolder();
            var apps = new List<InstalledAppModel>
            {
                new InstalledAppModel { Name = "Suite", Path = root },
                new InstalledAppModel { Name = "Viewer", Path = Path.Combine(root, "Viewer"), InstallLocation = Path.Combine(root, "Viewer") },
                new InstalledAppModel { Name = "Tool", Path = Path.Combine(root, "Tools"), RealUninstallPath = Path.Combine(root, "Shared", "untool.exe") },
            };
            Assert.Equal("Viewer", UninstallTarget.Find("\"" + Path.Combine(root, "Viewer", "bin", "view.exe") + "\"", apps, null).Name);
            Assert.Equal("Suite", UninstallTarget.Find(Path.Combine(root, "ViewerPlus", "x.exe"), apps, null).Name);
            Assert.Equal("Tool", UninstallTarget.Find(Path.Combine(root, "Shared", "untool.exe"), apps, null).Name);
            Assert.Null(UninstallTarget.Find(Path.Combine(TestData.NewFolder(), "y.exe"), apps, null));
        }

        [Fact]
        public void ModelsCompareByNameVersionAndPublisher()
        {
            var a = new InstalledAppModel { Name = "Viewer", Version = "1", Publisher = "Acme", Path = "a" };
            Assert.Equal(a, new InstalledAppModel { Name = "viewer", Version = "1", Publisher = "Acme", Path = "b" });
            Assert.Equal(a.GetHashCode(), new InstalledAppModel { Name = "VIEWER", Version = "1", Publisher = "acme" }.GetHashCode());
            Assert.NotEqual(a, new InstalledAppModel { Name = "Viewer", Version = "2", Publisher = "Acme" });
            Assert.Equal("Viewer 1", a.ToString());
        }
    }
}
