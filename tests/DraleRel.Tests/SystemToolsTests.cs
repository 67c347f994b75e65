using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FennoLin.ViewModels.SoftwareUpdater;
using Microsoft.Win32;
using Services;
using Services.AdvancedTools;
using Services.Definitions;
using Services.DuplicateFileScan;
using Services.Models;
using Services.Models.RegistryBackup;
using Services.RegistryBackup;
using Services.Reporsitories;
using Services.Scanning;
using Services.StartupOptimizer;
using Services.SoftwareUpdater;
using Services.Interfaces.SoftwareUpdater;
using Xunit;

namespace DraleRel.Tests
{
    public class SystemToolsTests : IDisposable
    {
        readonly string _keyPath = @"Software\DraleRelTests\" + Guid.NewGuid().ToString("N");
        readonly string _dir = TestData.NewFolder();

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(_keyPath, false);
        }

        // The optimizer over two test keys standing in for HKCU and HKLM, and two test Startup folders.
        StartupOptimizerWindowsService Optimizer(out RegistryKey user, out string userFolder, out string kept)
        {
            user = Registry.CurrentUser.CreateSubKey(_keyPath + @"\user");
            var machine = Registry.CurrentUser.CreateSubKey(_keyPath + @"\machine");
            userFolder = Directory.CreateDirectory(Path.Combine(_dir, "Startup")).FullName;
            var common = Directory.CreateDirectory(Path.Combine(_dir, "CommonStartup")).FullName;
            kept = Path.Combine(_dir, "kept");
            return new StartupOptimizerWindowsService(null, new StartupOptimizerFilesRepository(kept), user, machine, userFolder, common, false);
        }

        [Fact]
        public void StartupItemDisabledFromRunKeyAndEnabledAgain()
        {
            RegistryKey user; string folder, kept;
            var optimizer = Optimizer(out user, out folder, out kept);
            using (var run = user.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                run.SetValue("Tray helper", "\"C:\\Tools\\tray.exe\" /min");

            var item = optimizer.GetItemsAsync().Result.Single();
            Assert.Equal(StartupItemTypes.Registry, item.Type);
            Assert.True(item.IsEnabled);

            optimizer.DisableItemAsync(item).Wait();
            var off = optimizer.GetItemsAsync().Result.Single();
            Assert.Equal(StartupItemStatus.Disabled, off.Status);
            using (var approved = user.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run"))
                Assert.Equal(3, ((byte[])approved.GetValue("Tray helper"))[0]);
            using (var run = user.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal("\"C:\\Tools\\tray.exe\" /min", run.GetValue("Tray helper"));

            optimizer.EnableItemAsync(off).Wait();
            Assert.True(optimizer.GetItemsAsync().Result.Single().IsEnabled);
        }

        [Fact]
        public void StartupItemsRemovedFromRunKeyAndStartupFolder()
        {
            RegistryKey user; string folder, kept;
            var optimizer = Optimizer(out user, out folder, out kept);
            using (var run = user.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                run.SetValue("Updater", @"C:\Tools\upd.exe");
            File.WriteAllText(Path.Combine(folder, "notes.lnk"), "shortcut");
            File.WriteAllText(Path.Combine(folder, "desktop.ini"), "[.ShellClassInfo]");

            var items = optimizer.GetItemsAsync().Result.ToList();
            Assert.Equal(new[] { "Updater", "notes" }, items.Select(i => i.Name));
            optimizer.DisableItemAsync(items[1]).Wait();
            Assert.False(optimizer.GetItemsAsync().Result.Single(i => i.Name == "notes").IsEnabled);

            foreach (var item in items) optimizer.DeleteItemAsyc(item).Wait();

            Assert.Empty(optimizer.GetItemsAsync().Result);
            Assert.False(File.Exists(Path.Combine(folder, "notes.lnk")));
            Assert.Equal("shortcut", File.ReadAllText(Directory.GetFiles(kept).Single()));
            using (var approved = user.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder"))
                Assert.Null(approved.GetValue("notes.lnk"));
        }

        [Fact]
        public void RegistryBackupOfTestKeyWrittenAndRestored()
        {
            var full = @"HKEY_CURRENT_USER\" + _keyPath + @"\app";
            using (var key = Registry.CurrentUser.CreateSubKey(_keyPath + @"\app"))
            {
                key.SetValue("Path", "C:\\Program Files\\\"App\"");
                key.SetValue("Count", 7, RegistryValueKind.DWord);
                key.SetValue("Lists", new[] { "one", "two" }, RegistryValueKind.MultiString);
                key.SetValue("Blob", new byte[] { 1, 2, 255 }, RegistryValueKind.Binary);
                using (var sub = key.CreateSubKey("Options")) sub.SetValue("", "default");
            }
            var folder = Path.Combine(_dir, "backups");
            RegistryExport.Export(new[] { new KeyValuePair<string, string>(full, null) }, Path.Combine(folder, "Repair_1.reg"));
            Registry.CurrentUser.DeleteSubKeyTree(_keyPath + @"\app");

            var service = new RegistryBackupService(null, folder);
            var backup = service.GetBackupsAsync().Result.Single();
            Assert.Equal("Repair_1", backup.Name);
            Assert.True(service.RestoreBackupAsync(backup).Result.Success);

            using (var key = Registry.CurrentUser.OpenSubKey(_keyPath + @"\app"))
            {
                Assert.Equal("C:\\Program Files\\\"App\"", key.GetValue("Path"));
                Assert.Equal(7, key.GetValue("Count"));
                Assert.Equal(new[] { "one", "two" }, (string[])key.GetValue("Lists"));
                Assert.Equal(new byte[] { 1, 2, 255 }, (byte[])key.GetValue("Blob"));
                using (var sub = key.OpenSubKey("Options")) Assert.Equal("default", sub.GetValue(""));
            }

            Assert.True(service.DeleteBackupsAsync(new List<RegistryBackupInfo> { backup }).Result.Success);
            Assert.Empty(service.GetBackupsAsync().Result);
        }

        [Fact]
        public void RegistryRestoreReportsBadLinesAndWritesTheRest()
        {
            var folder = Path.Combine(_dir, "backups");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "b.reg"), "Windows Registry Editor Version 5.00\r\n\r\n" +
                "[HKEY_NOWHERE\\Software\\x]\r\n\"a\"=\"1\"\r\n\r\n" +
                "[HKEY_CURRENT_USER\\" + _keyPath + "\\ok]\r\n\"b\"=dword:zz\r\n\"c\"=hex:0a,\\\r\n  0b\r\n\"d\"=-\r\n", Encoding.Unicode);
            using (var key = Registry.CurrentUser.CreateSubKey(_keyPath + @"\ok")) key.SetValue("d", "gone");

            var service = new RegistryBackupService(null, folder);
            var result = service.RestoreBackupAsync(service.GetBackupsAsync().Result.Single()).Result;

            Assert.Equal(new[] { "[HKEY_NOWHERE\\Software\\x]", "\"b\"=dword:zz" }, result.Errors);
            using (var key = Registry.CurrentUser.OpenSubKey(_keyPath + @"\ok"))
            {
                Assert.Equal(new byte[] { 10, 11 }, (byte[])key.GetValue("c"));
                Assert.Null(key.GetValue("d"));
            }
            Assert.False(service.RestoreBackupAsync(new RegistryBackupInfo { FilePath = Path.Combine(folder, "missing.reg") }).Result.Success);
        }

        [Fact]
        public void HostsFileLinesReadToggledAndDeleted()
        {
            var path = Path.Combine(_dir, "hosts");
            File.WriteAllLines(path, new[] { "# local names", "127.0.0.1 localhost", "", "0.0.0.0 ads.example" });
            var hosts = new HostsFileToolsService(null, path);

            Assert.True(hosts.HostsFileExists());
            Assert.Equal(4, hosts.GetLines().Count());
            Assert.Equal(new[] { "# local names", "127.0.0.1 localhost", "", "# 0.0.0.0 ads.example" }, hosts.ToggleLines(2, 2));
            Assert.Equal(new[] { "# local names", "127.0.0.1 localhost", "", "0.0.0.0 ads.example" }, hosts.ToggleLines(3, 1));
            Assert.Equal(new[] { "# local names", "0.0.0.0 ads.example" }, hosts.DeleteLines(1, 2));
            Assert.Equal(new[] { "# local names" }, hosts.DeleteLines(1, 5));
            Assert.Equal(new[] { "# local names" }, File.ReadAllLines(path));
        }

        [Fact]
        public void HostsFileManagerTogglesAndDeletesOnlyTheSelectedLines()
        {
            var path = Path.Combine(_dir, "hosts");
            File.WriteAllLines(path, new[] { "# local names", "127.0.0.1 localhost", "", "0.0.0.0 ads.example" });
            var vm = new FennoLin.ViewModels.HostsFileManagerViewModel(new HostsFileToolsService(null, path));

            vm.SelectedLines.Add(vm.Lines[3]);
            vm.SelectedLines.Add(vm.Lines[0]);
            vm.ToggleLinesCommand.Execute();
            Assert.Equal(new[] { "local names", "127.0.0.1 localhost", "", "# 0.0.0.0 ads.example" }, File.ReadAllLines(path));

            vm.SelectedLines.Clear();
            vm.SelectedLines.Add(vm.Lines[3]);
            vm.SelectedLines.Add(vm.Lines[1]);
            vm.DeleteLinesCommand.Execute();

            Assert.Equal(new[] { "local names", "" }, File.ReadAllLines(path));
        }

        [Fact]
        public void HostsFileMissingGivesNoLines()
        {
            var hosts = new HostsFileToolsService(null, Path.Combine(_dir, "none", "hosts"));
            Assert.False(hosts.HostsFileExists());
            Assert.Empty(hosts.GetLines());
            Assert.Empty(hosts.DeleteLines(0, 1));
        }

        string NewFile(string name, string text)
        {
            var path = Path.Combine(_dir, "scan", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        List<Services.Utilss.FindDataInfo> FindDuplicates(DuplicateScanOptions options)
        {
            var service = new DuplicateFileScanService(null);
            var found = new DuplicateCollector();
            EventHandler<DuplicateFileScanProgessEventArgs> onProgress = (s, e) => found.Add(e.DuplicateFiles);
            service.DuplicateFileScanProgressUpdated += onProgress;
            service.Scan(new List<string> { Path.Combine(_dir, "scan") }, options, CancellationToken.None).Wait();
            service.DuplicateFileScanProgressUpdated -= onProgress;
            return found.Snapshot();
        }

        [Fact]
        public void DuplicateScanFindsCopiesByContent()
        {
            var a = NewFile("photo.jpg", "same picture");
            var b = NewFile(@"backup/photo (copy).jpg", "same picture");
            NewFile("other.jpg", "diff picture");
            NewFile("lonely.txt", "only one");

            var found = FindDuplicates(new DuplicateScanOptions { MatchSize = true, MatchHash = true, IgnoreName = true });

            Assert.Equal(new[] { a, b }.OrderBy(p => p), found.Select(f => f.FullPath).OrderBy(p => p));
            Assert.Single(found.Select(f => f.GroupId).Distinct());
            Assert.Equal(12u, found[0].FindData.nFileSizeLow);
        }

        [Fact]
        public void DuplicateScanRulesNameAndSizeLimits()
        {
            NewFile("a.txt", "same");
            NewFile(@"x/a.txt", "same");
            NewFile(@"y/b.txt", "same");

            Assert.Equal(2, FindDuplicates(new DuplicateScanOptions { MatchSize = true, MatchHash = true }).Count);
            Assert.Equal(3, FindDuplicates(new DuplicateScanOptions { MatchSize = true, MatchHash = true, IgnoreName = true }).Count);
            Assert.Empty(FindDuplicates(new DuplicateScanOptions { MatchSize = true, MatchHash = true, IgnoreName = true, IgnoreBelow = true, IgnoreBelowMB = 1 }));
            Assert.Empty(FindDuplicates(new DuplicateScanOptions { MatchSize = true, MatchHash = true, IgnoreName = true, IgnoreAbove = true, IgnoreAboceMB = 0 }));
        }

        [Fact]
        public void DuplicateScanStopsWhenCancelled()
        {
            NewFile("a.txt", "same");
            var cts = new CancellationTokenSource();
            cts.Cancel();
            var scan = new DuplicateFileScanService(null).Scan(new List<string> { Path.Combine(_dir, "scan") }, new DuplicateScanOptions(), cts.Token);
            Assert.Throws<AggregateException>(() => scan.Wait());
            Assert.True(scan.IsCanceled);
        }

        [Fact]
        public void ChromiumExtensionsListedSwitchedAndRemoved()
        {
            var userData = Path.Combine(_dir, "User Data");
            var profile = Directory.CreateDirectory(Path.Combine(userData, "Profile 1")).FullName;
            var ext = Directory.CreateDirectory(Path.Combine(profile, "Extensions", "abc", "1.0", "_locales", "fr")).FullName;
            File.WriteAllText(Path.Combine(ext, "messages.json"), "{\"AppName\": {\"message\": \"Bloqueur\"}}");
            File.WriteAllText(Path.Combine(profile, "Preferences"), "{\"extensions\": {\"settings\": {" +
                "\"abc\": {\"state\": 1, \"location\": 1, \"path\": \"abc/1.0\", \"manifest\": {\"name\": \"__MSG_appName__\", \"default_locale\": \"fr\", \"icons\": {\"16\": \"i16.png\", \"128\": \"i128.png\"}}}," +
                "\"pdf\": {\"state\": 1, \"location\": 5, \"manifest\": {\"name\": \"Viewer\"}}}}}");
            var chrome = new Services.StartupOptimizer.ChromiumBase.ChromiumStartupOptimizerServiceBase(null, userData);

            Assert.True(chrome.IsBrowserInstalled());
            var item = chrome.GetItemsAsync().Result.Single();
            Assert.Equal("Bloqueur", item.Name);
            Assert.Equal(Path.Combine(profile, "Extensions", "abc", "1.0", "i128.png"), item.IconPath);
            Assert.Equal("N/A", item.Publisher);

            chrome.DisableItemAsync(item).Wait();
            Assert.Equal(StartupItemStatus.Disabled, chrome.GetItemsAsync().Result.Single().Status);
            chrome.EnableItemAsync(item).Wait();
            Assert.True(chrome.GetItemsAsync().Result.Single().IsEnabled);
            chrome.DeleteItemAsyc(item).Wait();
            Assert.Empty(chrome.GetItemsAsync().Result);
            Assert.False(Directory.Exists(Path.Combine(profile, "Extensions", "abc", "1.0")));
            Assert.False(new Services.StartupOptimizer.ChromiumBase.ChromiumStartupOptimizerServiceBase(null, Path.Combine(_dir, "none")).IsBrowserInstalled());
        }

        [Fact]
        public void FirefoxAddonsListedAndSwitchedOff()
        {
            var profile = Directory.CreateDirectory(Path.Combine(_dir, "Profiles", "x.default")).FullName;
            File.WriteAllText(Path.Combine(profile, "extensions.json"), "{\"addons\": [" +
                "{\"id\": \"a@b\", \"type\": \"extension\", \"location\": \"app-profile\", \"active\": true, \"defaultLocale\": {\"name\": \"Tabs\", \"creator\": \"Tab Co\"}}," +
                "{\"id\": \"shot@mozilla\", \"type\": \"extension\", \"location\": \"app-system-defaults\", \"active\": true}," +
                "{\"id\": \"dark@t\", \"type\": \"theme\", \"location\": \"app-profile\", \"active\": true}]}");
            var firefox = new StartupOptimizerFirefoxService(null, Path.Combine(_dir, "Profiles"));

            var item = firefox.GetItemsAsync().Result.Single();
            Assert.Equal("Tabs", item.Name);
            Assert.Equal("Tab Co", item.Publisher);
            firefox.DisableItemAsync(item).Wait();
            Assert.False(firefox.GetItemsAsync().Result.Single().IsEnabled);
            Assert.Contains("\"userDisabled\":true", File.ReadAllText(Path.Combine(profile, "extensions.json")));
        }

        List<Services.Interfaces.Tuneup.RegistryDefragProgressEventArgs> Defrag(Services.Tuneup.DefragmentationMode mode, Func<string, int> fragmentsOf, bool stopAfterFirst = false)
        {
            var hives = new[] { "SOFTWARE", "SYSTEM", "NTUSER" }.Select(n => new Services.Tuneup.RegistryDefragmenter.Hive
                { File = Path.Combine(_dir, n), Root = RegistryHive.CurrentUser, SubKey = _keyPath, Name = n }).ToList();
            var defragmenter = new Services.Tuneup.RegistryDefragmenter(null, () => hives, new Services.Tuneup.RegistryCompactor(Path.Combine(_dir, "work")), fragmentsOf);
            var steps = new List<Services.Interfaces.Tuneup.RegistryDefragProgressEventArgs>();
            defragmenter.RegistryDefragProgressUpdated += (s, e) => { steps.Add(e); if (stopAfterFirst) defragmenter.StopRegistryDefrag(); };
            defragmenter.RegistryDefrag(mode);
            return steps;
        }

        [Fact]
        public void RegistryDefragAnalysesEachHive()
        {
            var steps = Defrag(Services.Tuneup.DefragmentationMode.Analyze, f => f.EndsWith("SYSTEM") ? 4 : 1);
            var analysed = steps.Where(e => e.ProgressType == Services.Tuneup.ProgressType.FileAnalyzed).ToList();
            Assert.Equal(new[] { 1, 4, 1 }, analysed.Select(e => e.FileFragments));
            Assert.Equal(100, steps.Last().Progress);
            Assert.DoesNotContain(steps, e => e.ProgressType == Services.Tuneup.ProgressType.DefragProgress);
        }

        [Fact]
        public void RegistryDefragSkipsHivesItCannotReadOrCompactAndStops()
        {
            // compacting needs the Windows registry functions; a hive that fails is skipped
            var steps = Defrag(Services.Tuneup.DefragmentationMode.AnalyzeAndDefrag, f => { if (f.EndsWith("NTUSER")) throw new IOException("in use"); return 3; });
            Assert.Equal(new[] { 3, 3, 0 }, steps.Where(e => e.ProgressType == Services.Tuneup.ProgressType.FileAnalyzed).Select(e => e.FileFragments));
            Assert.Equal(2, steps.Count(e => e.ProgressType == Services.Tuneup.ProgressType.FileDefragmenting));
            Assert.Equal(100, steps.Last().Progress);

            Assert.Single(Defrag(Services.Tuneup.DefragmentationMode.AnalyzeAndDefrag, f => 3, stopAfterFirst: true), e => e.ProgressType == Services.Tuneup.ProgressType.FileAnalyzed);
        }

        [Fact]
        public void RegistryCompactorCleansUpAfterRestart()
        {
            var compactor = new Services.Tuneup.RegistryCompactor(Path.Combine(_dir, "work"));
            compactor.CleanUpAfterRestart();
            Directory.CreateDirectory(compactor.WorkFolder);
            File.WriteAllText(Path.Combine(compactor.WorkFolder, "SOFTWARE.old"), "hive");
            compactor.CleanUpAfterRestart();
            Assert.Empty(Directory.GetFiles(compactor.WorkFolder));
        }

        [Fact]
        public void HardwareOverviewHasEverySectionEvenWithoutWmi()
        {
            var monitor = new Services.HardwareMonitor.HardwareMonitorService(null);
            var overview = monitor.GetHardwareOverview();
            Assert.Equal(new[] { "OS", "CPU", "RAM", "MB", "GPU", "HDD", "AUD", "PER", "NET", "OPT" }, overview.Keys);
            Assert.All(overview.Values, Assert.NotNull);
            Assert.False(monitor.IsDriveSSD("not a drive"));
            Assert.Contains(monitor.GetSystemFolders(), f => f.Name == "Temp" && f.Path == Path.GetTempPath());
        }

        [Fact]
        public void DiskHealthCheckKeepsVerdictsAndReportsDrivesThatGotWorse()
        {
            var drives = new List<Services.DiskHealth.DiskReport>
            {
                new Services.DiskHealth.DiskReport { Name = "OS (C:)", Verdict = Services.DiskHealth.DiskVerdict.Good },
                new Services.DiskHealth.DiskReport { Name = "Data (D:)", Verdict = Services.DiskHealth.DiskVerdict.Warning },
                new Services.DiskHealth.DiskReport { Name = "USB (E:)", Verdict = Services.DiskHealth.DiskVerdict.Unreadable },
            };
            var monitor = new Services.DiskHealth.DiskHealthMonitor(Path.Combine(_dir, "DiskHealth.json"), () => drives);
            Assert.Null(monitor.LastCheckUtc());
            Assert.True(monitor.WarnOn);

            Assert.Equal(new[] { "Data (D:)" }, monitor.DailyCheck().Select(r => r.Name));
            Assert.NotNull(monitor.LastCheckUtc());
            Assert.Empty(monitor.DailyCheck());

            drives[0].Verdict = Services.DiskHealth.DiskVerdict.Bad;
            drives[1].Verdict = Services.DiskHealth.DiskVerdict.Good;
            List<Services.DiskHealth.DiskReport> worse;
            Assert.Equal(3, monitor.CheckNow(out worse).Count);
            Assert.Equal(Services.DiskHealth.DiskVerdict.NowFailing, worse.Single().Verdict);
            Assert.Equal(new[] { Services.DiskHealth.DiskVerdict.Bad, Services.DiskHealth.DiskVerdict.Good }, monitor.Load().Verdicts.Values.ToArray());

            monitor.WarnOn = false;
            Assert.False(new Services.DiskHealth.DiskHealthMonitor(Path.Combine(_dir, "DiskHealth.json"), () => drives).Load().Warn);
        }

        [Fact]
        public void DiskVerdictAndTemperatureRules()
        {
            Func<Services.DiskHealth.DiskReading, Services.DiskHealth.DiskVerdict> verdict = Services.DiskHealth.DiskHealthService.VerdictOf;
            Assert.Equal(Services.DiskHealth.DiskVerdict.Unreadable, verdict(null));
            Assert.Equal(Services.DiskHealth.DiskVerdict.Good, verdict(new Services.DiskHealth.DiskReading { IsSsd = true, WearPercent = 49 }));
            Assert.Equal(Services.DiskHealth.DiskVerdict.Warning, verdict(new Services.DiskHealth.DiskReading { IsSsd = true, WearPercent = 50 }));
            Assert.Equal(Services.DiskHealth.DiskVerdict.Good, verdict(new Services.DiskHealth.DiskReading { WearPercent = 80 }));
            Assert.Equal(Services.DiskHealth.DiskVerdict.Warning, verdict(new Services.DiskHealth.DiskReading { HealthStatus = 1 }));
            Assert.Equal(Services.DiskHealth.DiskVerdict.Bad, verdict(new Services.DiskHealth.DiskReading { UncorrectedErrors = 2 }));
            Assert.Equal(Services.DiskHealth.DiskVerdict.Bad, verdict(new Services.DiskHealth.DiskReading { HealthStatus = 2 }));

            Assert.Equal(Services.DiskHealth.TempLevel.Normal, Services.DiskHealth.DiskHealthService.TempLevelOf(49, false));
            Assert.Equal(Services.DiskHealth.TempLevel.Warm, Services.DiskHealth.DiskHealthService.TempLevelOf(50, false));
            Assert.Equal(Services.DiskHealth.TempLevel.Normal, Services.DiskHealth.DiskHealthService.TempLevelOf(59, true));
            Assert.Equal(Services.DiskHealth.TempLevel.Hot, Services.DiskHealth.DiskHealthService.TempLevelOf(70, true));
            Assert.Equal(122, Services.DiskHealth.DiskHealthService.ToFahrenheit(50));
        }

        [Fact]
        public void DiskPowerOnTimeInDaysMonthsOrYears()
        {
            Assert.Equal("1 day", Services.DiskHealth.DiskHealthService.FormatPowerOn(30));
            Assert.Equal("8 months", Services.DiskHealth.DiskHealthService.FormatPowerOn(24 * 250));
            Assert.Equal("3.6 years", Services.DiskHealth.DiskHealthService.FormatPowerOn(31536));
        }

        [Fact]
        public void OptionalDriversMatchedWithInstalledByHardwareId()
        {
            var offered = new List<Services.DriversUpdater.OptionalDriver>
            {
                new Services.DriversUpdater.OptionalDriver { Title = "Intel - System - 1.2", DriverModel = "Intel Chipset", DriverProvider = "Intel", DriverClass = "System", DriverHardwareId = "PCI\\VEN_8086", DriverVerDate = new DateTime(2024, 5, 1) },
                new Services.DriversUpdater.OptionalDriver { Title = "Realtek Audio", DriverHardwareId = "HDAUDIO\\X", DriverVerDate = new DateTime(2020, 1, 1) },
                new Services.DriversUpdater.OptionalDriver { Title = "Unknown", DriverHardwareId = "USB\\NONE", DriverVerDate = new DateTime(2020, 1, 1) },
            };
            var installed = new List<DriverItem>
            {
                new DriverItem { HardwareId = "pci\\ven_8086", Version = "1.0", Date = new DateTime(2023, 1, 1), Provider = "Intel" },
                new DriverItem { HardwareId = "HDAUDIO\\X", Version = "6.0", Date = new DateTime(2022, 3, 4), Provider = "Realtek" },
            };

            Services.DriversUpdater.DriverNames.FillInstalled(offered, () => installed);

            Assert.Equal(new[] { "1.0", "6.0", null }, offered.Select(d => d.InstalledVersion));
            Assert.Equal(new[] { false, true, false }, offered.Select(Services.DriversUpdater.DriverNames.OlderThanInstalled));
            Assert.Equal(new[] { "Intel Chipset", "Realtek Audio", "Unknown" }, offered.Select(Services.DriversUpdater.DriverNames.Friendly));
            Assert.Equal("Intel · 2024-05-01 · System · installed 1.0 (2023-01-01)", Services.DriversUpdater.DriverNames.Details(offered[0]));
        }

        [Fact]
        public void OptionalDriverInstallWithoutWindowsUpdateFailsEachPick()
        {
            var picks = new List<Services.DriversUpdater.OptionalDriver> { new Services.DriversUpdater.OptionalDriver { Title = "a" }, new Services.DriversUpdater.OptionalDriver { Title = "b" } };
            var report = new Services.DriversUpdater.OptionalDriverService().Install(picks);
            Assert.Equal(picks, report.Results.Select(r => r.Driver));
            Assert.All(report.Results, r => { Assert.Equal(Services.DriversUpdater.DriverInstallOutcome.Failed, r.Outcome); Assert.NotNull(r.Error); });
            Assert.Equal(0, report.Installed);
            Assert.False(report.RestorePointCreated);
        }

        const string UpgradeTable = "\r   - \b\\ \bName                 Id                    Version  Available Source\r\n" +
            "------------------------------------------------------------------------\r\n" +
            "Notepad++ (64-bit)   Notepad++.Notepad++   8.5.1    8.6.2     winget\r\n" +
            "Zip Tool             Zip.Tool              1.0      1.1       winget\r\n" +
            "2 upgrades available.\r\n";

        static readonly Func<string, CancellationToken, Tuple<int, string>> DefaultWinget = SoftwareUpdaterService.Winget;

        SoftwareUpdaterService Updater(Func<string, Tuple<int, string>> winget)
        {
            SoftwareUpdaterService.Winget = (args, token) => winget(args);
            return new SoftwareUpdaterService(null);
        }

        [Fact]
        public void SoftwareCheckListsWingetUpgradesAndMarksIgnoredOnes()
        {
            var announced = new List<SoftwareUpdateScanResult>();
            Action<SoftwareUpdateScanResult> early = announced.Add;
            SoftwareUpdaterService.WingetResultReady += early;
            IgnoredSoftwareUpdates.Set("Zip Tool", true);
            try
            {
                var result = Updater(a => Tuple.Create(0, UpgradeTable)).ScanAsync(CancellationToken.None).Result;

                Assert.Equal(SoftwareScanState.Updated, result.State);
                Assert.Equal(new[] { "Notepad++ (64-bit)|Notepad++.Notepad++|8.5.1|8.6.2|False", "Zip Tool|Zip.Tool|1.0|1.1|True" },
                    result.Updates.Select(u => string.Join("|", u.Name, u.Id, u.Version, u.AvailableVersion, u.IsIgnored)));
                Assert.Same(result, announced.Single());
                Assert.Equal(new[] { "Notepad++.Notepad++" }, AutoUpdatePrograms.Picks(result).Select(u => u.Id));
                Assert.Equal(SoftwareScanState.Completed, Updater(a => Tuple.Create(0, "No installed package found.")).ScanAsync(CancellationToken.None).Result.State);
            }
            finally
            {
                IgnoredSoftwareUpdates.Set("Zip Tool", false);
                SoftwareUpdaterService.WingetResultReady -= early;
                SoftwareUpdaterService.Winget = DefaultWinget;
            }
        }

        sealed class OfflineUpdates : ISoftwareUpdaterService
        {
            public event EventHandler<SoftwareUpdateScanResultEventArgs> ScanResult { add { } remove { } }
            public Task<SoftwareUpdateScanResult> ScanAsync(CancellationToken token) => throw new NotSupportedException();
            public Task<List<SoftwareUpdate>> GetSoftwareUpdatesAsync() => Task.FromException<List<SoftwareUpdate>>(new IOException("offline"));
            public Task<SoftwareUpdateResult> UpdateAppAsync(SoftwareUpdate app) => throw new NotSupportedException();
            public Task<SoftwareUpdateStatus> UpdateAppAsync(string id) => throw new NotSupportedException();
        }

        [Fact]
        public void AFailedUpdateListEndsTheRefreshSoItCanBeRefreshedAgain()
        {
            SoftwareUpdaterViewModel page = null;

            Assert.Null(AsyncVoidErrors.During(() => page = new SoftwareUpdaterViewModel(new OfflineUpdates(), new Services.Infrastructure.LoggerNoLog())));
            Assert.False(page.IsRefreshingData);
            Assert.True(page.RefreshDataCommand.CanExecute(null));
        }

        [Fact]
        public void SoftwareCheckWithoutWingetIsSkippedAndFailuresAreNotChecked()
        {
            try
            {
                var skipped = Updater(a => { throw new System.ComponentModel.Win32Exception(2); }).ScanAsync(CancellationToken.None).Result;
                Assert.Equal(SoftwareScanState.Skipped, skipped.State);
                Assert.Equal(SoftwareScanReason.WingetDisabled, skipped.Reason);
                var failed = Updater(a => { throw new IOException("pipe"); }).ScanAsync(CancellationToken.None).Result;
                Assert.Equal(SoftwareScanReason.Failed, failed.Reason);
                Assert.Empty(AutoUpdatePrograms.Picks(failed));
            }
            finally { SoftwareUpdaterService.Winget = DefaultWinget; }
        }

        [Fact]
        public void ProgramUpdateIsVerifiedOrGivesTheDownloadLink()
        {
            var app = new SoftwareUpdate { Name = "Zip Tool", Id = "Zip.Tool", Version = "1.0", AvailableVersion = "1.1" };
            try
            {
                var done = Updater(a => a.StartsWith("list") ? Tuple.Create(0, "Name     Id        Version Source\r\n-----------------\r\nZip Tool Zip.Tool  1.1     winget\r\n")
                    : Tuple.Create(0, "Successfully installed")).UpdateAppAsync(app).Result;
                Assert.True(done.Confirmed);
                Assert.Equal("1.1", done.ReportedVersion);

                var missing = Updater(a => a.StartsWith("show") ? Tuple.Create(0, "Found Zip Tool [Zip.Tool]\r\nInstaller:\r\n  Installer Url: https://zip.example/setup.exe\r\n")
                    : Tuple.Create(unchecked((int)0x8A150014), "No package found matching input criteria.")).UpdateAppAsync(app).Result;
                Assert.Equal(SoftwareUpdateStatus.PackageMissing, missing.Status);
                Assert.Equal("https://zip.example/setup.exe", WingetOutput.SafeHttps(missing.DownloadUrl));
                Assert.Null(WingetOutput.SafeHttps("http://zip.example/setup.exe"));
                Assert.Null(WingetOutput.SafeHttps("javascript:alert(1)"));
            }
            finally { SoftwareUpdaterService.Winget = DefaultWinget; }
        }

        [Fact]
        public void UnattendedUpdateSkipsOpenPrograms()
        {
            try
            {
                var updater = Updater(a => a.StartsWith("upgrade --include") ? Tuple.Create(0, UpgradeTable) : Tuple.Create(unchecked((int)0x8A150109), "Restart your PC to finish installation."));
                var scan = updater.ScanAsync(CancellationToken.None).Result;
                bool restorePoint = false;
                var outcome = AutoUpdatePrograms.RunUnattended(scan, updater, u => u.Id == "Zip.Tool", null, () => restorePoint = true).Result;
                Assert.True(restorePoint);
                Assert.Equal(1, outcome.Updated);
                Assert.Equal(1, outcome.SkippedOpen);
                Assert.True(outcome.RestartNeeded);
            }
            finally { SoftwareUpdaterService.Winget = DefaultWinget; }
        }

        class FakeProcesses : IProgramProcesses
        {
            public HashSet<int> Running = new HashSet<int> { 1, 2, 3 };
            public HashSet<int> IgnoresClose = new HashSet<int>();
            public List<ProgramProcess> List() => new List<ProgramProcess>();
            public bool CloseMainWindow(int pid) { if (!IgnoresClose.Contains(pid)) Running.Remove(pid); return true; }
            public void Kill(int pid) => Running.Remove(pid);
            public bool IsRunning(int pid) => Running.Contains(pid);
        }

        [Fact]
        public void RunningProgramFoundByInstallFolderThenClosed()
        {
            var sep = Path.DirectorySeparatorChar;
            var processes = new List<ProgramProcess>
            {
                new ProgramProcess { Pid = 1, Name = "zip", Path = "C:" + sep + "Zip Tool" + sep + "zip.exe" },
                new ProgramProcess { Pid = 2, Name = "zipper", Path = "C:" + sep + "Zip Tool 2" + sep + "zipper.exe" },
                new ProgramProcess { Pid = 3, Name = "ZipTool", Path = null },
            };
            var app = new SoftwareUpdate { Name = "Zip Tool" };
            Assert.Equal(new[] { 1 }, RunningPrograms.Find(app, processes, "C:" + sep + "Zip Tool" + sep).Select(p => p.Pid));
            Assert.Equal(new[] { 3 }, RunningPrograms.Find(app, processes, null).Select(p => p.Pid));
            Assert.Equal("C:\\Zip", RunningPrograms.InstallLocationOf("zip tool", new List<InstalledProgram> { new InstalledProgram { DisplayName = "Zip Tool 2.1", InstallLocation = "C:\\Zip" } }));

            var os = new FakeProcesses { IgnoresClose = { 3 } };
            Assert.Empty(RunningPrograms.CloseGracefully(os, new List<int> { 1, 2 }));
            Assert.Empty(RunningPrograms.ForceClose(os, new List<int> { 3 }));
        }

        [Fact]
        public void SystemReportSavedAndStartupEntryDisabled()
        {
            RegistryKey user; string folder, kept;
            var optimizer = Optimizer(out user, out folder, out kept);
            using (var run = user.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) run.SetValue("Helper", @"C:\h.exe");
            var items = new List<SystemItem>
            {
                new SystemItem { Key = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run", DisplayName = "Helper", Value = @"C:\h.exe", Status = "Enabled", Type = SystemItemType.RegistryStartupHKCU },
                new SystemItem { Key = @"\NoSuchTask", DisplayName = "t", Type = SystemItemType.ScheduledTask },
            };
            var service = new AdvancedSystemReportService(null, optimizer, () => items);
            var file = Path.Combine(_dir, "report.txt");

            service.SaveReportAsync(file, CancellationToken.None).Wait();
            Assert.Equal(new[] { "Kind\tName\tData\tStatus\tFile", "RegistryStartupHKCU\tHelper\tC:\\h.exe\tEnabled\t", "ScheduledTask\tt\t\t\t" }, File.ReadAllLines(file));

            // the task cannot be changed here: it is skipped and the rest is still done
            service.FixAsync(items, CancellationToken.None).Wait();
            Assert.False(optimizer.GetItemsAsync().Result.Single().IsEnabled);
        }

        [Fact]
        public void SpywareReportCarriesEntriesWithHashesWhenAsked()
        {
            var exe = Path.Combine(_dir, "a.exe");
            File.WriteAllText(exe, "abc");
            var items = new List<SystemItem> { new SystemItem { Value = "svc", ExePath = exe, Type = SystemItemType.Service } };

            var json = SpywareReport.ToJson(SpywareReport.Build(items, "Ann", "ann@example.com", "slow", true));

            Assert.Contains("\"Md5\": \"900150983cd24fb0d6963f7d28e17f72\"", json);
            Assert.Contains("\"Name\": \"svc\"", json);
            Assert.Contains("\"Email\": \"ann@example.com\"", json);
            Assert.DoesNotContain("Md5", SpywareReport.ToJson(SpywareReport.Build(items, "Ann", "", "", false)));
        }
    }
}
