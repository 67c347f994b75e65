using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Win32;
using Newtonsoft.Json;
using Services;
using Services.Antispyware;
using Services.AppScanner;
using Services.Definitions;
using Services.Infrastructure;
using Services.Interfaces;
using Services.Interfaces.Antispyware;
using Services.Models;
using Services.Models.Antispyware;
using Services.Reporsitories;
using Services.Scanning;
using Services.Settings;
using Services.Utils;
using Xunit;

namespace DraleRel.Tests
{
    [Collection("ProductRegistry")]
    public class ScanEngineTests : IDisposable
    {
        readonly string _keyPath = @"Software\DraleRelTests\" + Guid.NewGuid().ToString("N");
        readonly string _dir = TestData.NewFolder();

        public ScanEngineTests() { TestData.Isolate(); }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(_keyPath, false);
        }

        string Hkcu(string sub) => @"HKEY_CURRENT_USER\" + _keyPath + @"\" + sub;

        static IContainer Container()
        {
            var builder = new ContainerBuilder();
            builder.RegisterType<LoggerNoLog>().As<ILog>();
            ModuleDefinition.ConfigureContainerBuilder(builder);
            return builder.Build();
        }

        /// <summary>The rules engine as the program loads it, from a rules file written here.</summary>
        IRulesEngine Rules(List<FileScanRule> files, List<RegistryScanRule> registry)
        {
            var file = Path.Combine(_dir, "ScanRules.json");
            File.WriteAllText(file, JsonConvert.SerializeObject(new RulesEngine.RuleSet { FileRules = files ?? new List<FileScanRule>(), RegistryRules = registry ?? new List<RegistryScanRule>() }));
            var engine = new RulesEngine(null, file);
            engine.Load().Wait();
            return engine;
        }

        string NewFile(string name, string text = "x", int ageHours = 48)
        {
            var path = Path.Combine(new[] { _dir }.Concat(name.Split('\\')).ToArray());
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-ageHours));
            return path;
        }

        [Fact]
        public async Task RegistryScanReportsInvalidEntriesAndRepairRemovesThem()
        {
            var good = NewFile("good.exe");
            var gone = Path.Combine(_dir, "gone.exe");
            using (var run = Registry.CurrentUser.CreateSubKey(_keyPath + @"\Run"))
            {
                run.SetValue("Good", "\"" + good + "\" /min");
                run.SetValue("Bad", "\"" + gone + "\" /min");
            }
            using (var a = Registry.CurrentUser.CreateSubKey(_keyPath + @"\App Paths\good.exe")) a.SetValue("", good);
            using (var a = Registry.CurrentUser.CreateSubKey(_keyPath + @"\App Paths\bad.exe")) a.SetValue("", gone);
            var rules = Rules(null, new List<RegistryScanRule>
            {
                new RegistryScanRule { Category = ErrorTypes.Startup, Key = Hkcu("Run"), Check = RegistryCheck.ValuesPointToFiles, Setting = "IsWindowsStartupItemsEnabled" },
                new RegistryScanRule { Category = ErrorTypes.AppPath, Key = Hkcu("App Paths"), Check = RegistryCheck.SubKeysPointToFiles, Setting = "IsApplicationPathsEnabled" },
            });

            var statisticsKey = _keyPath + @"\Statistics";
            // what earlier scans of this class counted is taken out of the way first
            new StatisticsEngine(null, _keyPath + @"\Earlier").IncrementScansCount();
            var statistics = new StatisticsEngine(null, statisticsKey);

            using (var c = Container())
            {
                IEnumerable<RegistryFix> fixes;
                var published = new List<IFix>();
                using (var scanner = c.Resolve<Func<IRegistryScanner>>()())
                {
                    scanner.Subscribe(new Observer<IEnumerable<IFix>>(b => published.AddRange(b)));
                    fixes = await scanner.Scan(c.Resolve<IScanningService>().Settings, rules.GetActiveRegistryRules(), CancellationToken.None);
                }
                var found = fixes.Select(f => f.Key + "|" + f.ValueName).OrderBy(s => s).ToList();
                Assert.Equal(new[] { Hkcu(@"App Paths\bad.exe") + "|", Hkcu("Run") + "|Bad" }, found);
                Assert.Equal(2, published.Count);
                statistics.IncrementScansCount();

                var history = new CleanHistroyRepository(null) { ScanId = "Scan_" + Guid.NewGuid() };
                var errors = ErrorModel.Create(fixes.Cast<IFix>().ToList()).ToList();
                Assert.Equal(2, await new ErrorFixer(null, QuarantineService.Default, statisticsKey, null).ErrorRepairStart(errors, history, CancellationToken.None));
            }
            await statistics.Refresh();
            Assert.Equal(1, statistics.TotalScans);
            Assert.Equal(2, statistics.ErrorsToDate);
            Assert.Equal(2, statistics.ErrorsClearedToDate);
            var startup = Assert.Single(statistics.Statistics, s => s.Category == "Startup Items");
            Assert.Equal(1, startup.ErrorsFound);
            Assert.Equal(1, startup.ErrorsCleaned);
            using (var run = Registry.CurrentUser.OpenSubKey(_keyPath + @"\Run"))
                Assert.Equal(new[] { "Good" }, run.GetValueNames());
            using (var paths = Registry.CurrentUser.OpenSubKey(_keyPath + @"\App Paths"))
                Assert.Equal(new[] { "good.exe" }, paths.GetSubKeyNames());
            var backup = Directory.GetFiles(RegistryExport.BackupFolder, "*.reg").Select(File.ReadAllText).Last(t => t.IndexOf(_keyPath, StringComparison.OrdinalIgnoreCase) >= 0);
            Assert.Contains("\"Bad\"=", backup);
        }

        [Fact]
        public async Task JunkScanFindsRuleFilesAndCleaningDeletesThemAndRecordsHistory()
        {
            var junk = new[] { NewFile(@"junk\a.tmp"), NewFile(@"junk\sub\b.tmp") };
            var fresh = NewFile(@"junk\fresh.tmp", ageHours: 0);
            var other = NewFile(@"junk\keep.txt");
            var folder = Path.Combine(_dir, "junk");
            var rules = Rules(new List<FileScanRule>
            {
                new FileScanRule { Category = ErrorTypes.TemporaryFiles, Name = "Temporary Files", Folder = folder, Pattern = "*.tmp", IncludeSubFolders = true, MinAgeHours = 24, Setting = "IsTemporaryFilesEnabled" },
            }, null);

            using (var c = Container())
            {
                List<FileFix> fixes;
                using (var scanner = c.Resolve<Func<IFileScanner>>()())
                {
                    fixes = await scanner.Scan(c.Resolve<IScanningService>().Settings, rules.GetActiveFileRules(), CancellationToken.None);
                    Assert.Equal(3u, scanner.TotalFilesScanned);
                }
                var fix = Assert.Single(fixes);
                Assert.Equal(2u, fix.nFilesNumber);
                Assert.Equal(junk.OrderBy(p => p), fix.Paths.OrderBy(p => p));

                var scanId = "Scan_" + Guid.NewGuid();
                var history = new CleanHistroyRepository(null) { ScanId = scanId };
                var errors = ErrorModel.Create(fixes.Cast<IFix>().ToList()).ToList();
                Assert.Equal("Windows", errors.Single().Items.Single().RootCategory);
                Assert.Equal(1, await new ErrorFixer(null, QuarantineService.Default, _keyPath + @"\Statistics", null).ErrorRepairStart(errors, history, CancellationToken.None));

                Assert.DoesNotContain(junk, File.Exists);
                Assert.True(File.Exists(fresh) && File.Exists(other));
                var lines = history.GetCleanHistory().Where(h => h.ScanId == scanId).ToList();
                Assert.Equal(junk.OrderBy(p => p), lines.Select(h => h.Name).OrderBy(p => p));
                Assert.All(lines, h => Assert.Equal("Temporary Files", h.Category));
            }
        }

        [Fact]
        public async Task SpywareScanFindsDefinitionMatchQuarantinesItAndRestoreBringsItBack()
        {
            var spy = NewFile(@"target\tool.exe", "not a real program");
            NewFile(@"target\notes.txt", "not a real program");
            NewFile(@"target\clean.exe", "something else");
            var md5 = FileSpywareDefinitionRepository.Hash(MD5.Create(), spy);
            var definition = new FileSpywareDefinition { Name = "Test.Tool", Md5 = md5 };
            var factory = new FileSpywareScannerFactory(null, p => FileSpywareDefinitionRepository.Hash(MD5.Create(), p) == definition.Md5 ? definition : null);

            var scanner = factory.Create(new FileSpywareScanSettings { TargetPaths = new List<string> { Path.Combine(_dir, "target") } });
            var statuses = new List<FileSpywareScanProgressStatus>();
            scanner.Subscribe(new Observer<FileSpywareScanProgressStatus>(statuses.Add));
            var found = scanner.Scan(CancellationToken.None, false);

            var hit = Assert.Single(found);
            Assert.Equal(spy, hit.Path);
            Assert.Equal("Test.Tool", hit.Name);
            // a normal scan looks at program files only: the text file with the same bytes is not read
            Assert.DoesNotContain(statuses, s => s.FilePath != null && s.FilePath.EndsWith("notes.txt"));

            var quarantine = new QuarantineService(Path.Combine(_dir, "quarantine"));
            var errors = ErrorModel.Create(found.Select(f => (IFix)new FileSpywareFix(f)).ToList()).ToList();
            Assert.Equal(FixTypes.Spyware, errors.Single().FixType);
            Assert.Equal(1, await new ErrorFixer(null, quarantine, _keyPath + @"\Statistics", null).ErrorRepairStart(errors, null, CancellationToken.None));
            Assert.False(File.Exists(spy));

            var item = Assert.Single(quarantine.List());
            Assert.Equal(spy, item.OriginalPath);
            Assert.Equal("Test.Tool", item.ThreatName);
            var restored = new List<string>();
            Assert.Equal("quarantine-" + item.Id, Assert.Single(quarantine.AsRescueEntries(restored.Add)).Id);
            Assert.True(quarantine.Restore(item.Id));
            Assert.Equal("not a real program", File.ReadAllText(spy));
            Assert.Equal(new[] { spy }, restored);
            Assert.Empty(quarantine.List());
        }

        [Fact]
        public async Task AppScanScansInstalledApplicationsFromTheDataFile()
        {
            var junk = NewFile(@"editor\cache\a.bin");
            var apps = new List<Services.Models.AppCleaner.AppInfo>
            {
                new Services.Models.AppCleaner.AppInfo { AppName = "Editor", RegsitrySettingsKey = "IsEditorScanEnabled", DetectPath = Path.Combine(_dir, "editor"),
                    FileRules = { new FileScanRule { Category = ErrorTypes.ApplicationJunkFiles, Folder = Path.Combine(_dir, "editor", "cache"), Pattern = "*.bin" } } },
                new Services.Models.AppCleaner.AppInfo { AppName = "Absent", DetectPath = Path.Combine(_dir, "absent"),
                    FileRules = { new FileScanRule { Category = ErrorTypes.ApplicationJunkFiles, Folder = _dir, Pattern = "*", IncludeSubFolders = true } } },
            };
            var dataFile = Path.Combine(_dir, AppScannerService.DataFileName);
            File.WriteAllText(dataFile, JsonConvert.SerializeObject(apps));
            var service = new AppScannerService(null, new ScanExclusions(), Path.Combine(_dir, "missing.json"), dataFile);
            var events = new List<AppScanProgressEventArgs>();
            service.AppScanProgressUpdated += (s, e) => events.Add(e);

            var listed = service.GetApplicationsToScan();
            Assert.Equal(new[] { "Editor", "Absent" }, listed.Select(a => a.AppName));
            await service.ScanApplications(listed, CancellationToken.None);

            var scanned = Assert.Single(events, e => e.Type == AppScanProgressEventTpye.ApplicationScanned);
            Assert.Equal("Editor", scanned.Application);
            var fix = Assert.IsType<FileFix>(Assert.Single(scanned.Errors));
            Assert.Equal(new[] { junk }, fix.Paths);
            Assert.Equal("Applications", fix.RootCategory);
            Assert.Same(fix, Assert.Single(events.Last().Errors));
            Assert.Equal(AppScanProgressEventTpye.Finish, events.Last().Type);
        }

        [Fact]
        public async Task CustomLocationsAreFoundWholeAndShareTheProgress()
        {
            var inFolder = new[] { NewFile(@"mine\a.log"), NewFile(@"mine\deep\b.log") };
            var ignored = NewFile(@"mine\keep.log");
            var single = NewFile("single.dat");
            var service = new Services.SimpleFileScanner.SimpleFileScannerService(null, new ScanExclusions { IgnoredPaths = { ignored } });
            var events = new List<SimpleFileScanProgressEventArgs>();
            service.SimpleFileScanProgressUpdated += (s, e) => events.Add(e);

            await service.Scan(new List<Services.SimpleFileScanner.SimpleFileScanRule>
            {
                new Services.SimpleFileScanner.SimpleFileScanRule { Path = Path.Combine(_dir, "mine") },
                new Services.SimpleFileScanner.SimpleFileScanRule { Path = single, IsFile = true },
                new Services.SimpleFileScanner.SimpleFileScanRule { Path = Path.Combine(_dir, "gone.dat"), IsFile = true },
            }, CancellationToken.None);

            Assert.Equal(3, events.Count);
            Assert.Equal(100f, events.Sum(e => e.Progress), 3);
            var folder = (FileFix)Assert.Single(events[0].Errors);
            Assert.Equal(inFolder.OrderBy(p => p), folder.Paths.OrderBy(p => p));
            Assert.Equal(3u, events[0].ScannedObjects);
            Assert.Equal(new[] { single }, ((FileFix)Assert.Single(events[1].Errors)).Paths);
            Assert.Empty(events[2].Errors);
            Assert.Equal(ErrorTypes.CustomFolders, folder.ErrorType);
        }

        [Fact]
        public void OnlyEnabledStartupProgramsUnusedForLongAreReported()
        {
            Services.ScanCategories.StartupCandidate C(string name, bool enabled = true, bool exists = true, string publisher = "Vendor") =>
                new Services.ScanCategories.StartupCandidate { Name = name, ExePath = Path.Combine(_dir, name + ".exe"), Enabled = enabled, FileExists = exists, Publisher = publisher };
            var usage = new Dictionary<string, Services.Usage.LastUsedResult>
            {
                { "Old", new Services.Usage.LastUsedResult { Known = true, When = DateTime.Now.AddDays(-60), Source = "prefetch", Label = "2 months ago" } },
                { "NeverSeen", new Services.Usage.LastUsedResult { Known = true, Source = "none", Label = "Not used in 20 days" } },
                { "Recent", new Services.Usage.LastUsedResult { Known = true, When = DateTime.Now.AddDays(-2), Source = "log", Label = "2 days ago" } },
                { "Learning", new Services.Usage.LastUsedResult { Known = false, Source = "none" } },
            };
            var candidates = new List<Services.ScanCategories.StartupCandidate>
            {
                C("Old", publisher: null), C("NeverSeen"), C("Recent"), C("Learning"),
                C("Off", enabled: false), C("Gone", exists: false), C("Shell", publisher: "Microsoft Windows"),
            };
            usage["Off"] = usage["Gone"] = usage["Shell"] = usage["Old"];

            var found = Services.ScanCategories.UnusedStartupRules.Find(candidates, c => usage[c.Name], p => "Looked Up Inc.");

            Assert.Equal(new[] { "Old", "NeverSeen" }, found.Select(f => f.Item.Name));
            Assert.Equal("Looked Up Inc.", found[0].Item.Publisher);
            Assert.Equal("2 months ago", found[0].Evidence);
        }

        [Fact]
        public async Task IgnoredKeysValuesAndExcludedLocationsAreLeftOut()
        {
            var gone = Path.Combine(_dir, "gone.exe");
            using (var run = Registry.CurrentUser.CreateSubKey(_keyPath + @"\Run"))
            {
                run.SetValue("Bad1", gone);
                run.SetValue("Bad2", gone);
            }
            using (var a = Registry.CurrentUser.CreateSubKey(_keyPath + @"\App Paths\bad.exe")) a.SetValue("", gone);
            var kept = NewFile(@"junk\a.tmp");
            var excludedFolder = Path.Combine(_dir, "junk", "skip");
            NewFile(@"junk\skip\b.tmp");
            var ignoredFile = NewFile(@"junk\c.tmp");
            // the ignore list as the settings screen stores it, read back as the program builds the scanners
            ScanExclusions exclusions;
            using (var product = new TestProductKey())
            {
                RegistryUtils.SettingsKey = product.Path;
                try
                {
                    var settings = new Services.Settings.ApplicationSettings();
                    settings.IgnoredKeys = new List<string> { Hkcu("App Paths") };
                    settings.IgnoredRegistryValues = new List<string> { Hkcu("Run") + "|Bad2" };
                    await settings.Save();
                    RegistryUtils.SaveIgnoredFilesSettings(new List<string> { excludedFolder, ignoredFile });
                    using (var c = Container())
                        exclusions = c.Resolve<ScanExclusions>();
                }
                finally
                {
                    RegistryUtils.SettingsKey = Constants.REGISTRY_MAIN_KEY;
                }
            }
            var registryRules = new List<RegistryScanRule>
            {
                new RegistryScanRule { Category = ErrorTypes.Startup, Key = Hkcu("Run"), Check = RegistryCheck.ValuesPointToFiles },
                new RegistryScanRule { Category = ErrorTypes.AppPath, Key = Hkcu("App Paths"), Check = RegistryCheck.SubKeysPointToFiles },
            };
            var fileRules = new List<FileScanRule> { new FileScanRule { Category = ErrorTypes.TemporaryFiles, Folder = Path.Combine(_dir, "junk"), Pattern = "*.tmp", IncludeSubFolders = true } };

            var registry = (await new RegistryScanner(null, exclusions).Scan(null, registryRules, CancellationToken.None)).ToList();
            var files = await new FileScanner(null, exclusions).Scan(null, fileRules, CancellationToken.None);

            Assert.Equal(new[] { "Bad1" }, registry.Select(f => f.ValueName));
            Assert.Equal(new[] { kept }, files.Single().Paths);
        }

        [Fact]
        public async Task RulesComeFromTheRulesFileOrTheBuiltInSetAndOptionsSwitchThemOff()
        {
            var noFile = new RulesEngine(null, Path.Combine(_dir, "none.json"));
            await noFile.Load();
            Assert.Contains(noFile.GetActiveRegistryRules(), r => r.Key.EndsWith(@"CurrentVersion\Run"));
            Assert.Contains(noFile.GetActiveFileRules(), r => r.Folder == "%TEMP%");

            NewFile(@"junk\a.tmp");
            var rules = Rules(new List<FileScanRule>
            {
                new FileScanRule { Category = ErrorTypes.TemporaryFiles, Folder = Path.Combine(_dir, "junk"), Pattern = "*.tmp", Setting = "IsTemporaryFilesEnabled" },
                new FileScanRule { Category = ErrorTypes.LogFiles, Folder = Path.Combine(_dir, "junk"), Pattern = "*", IsActive = false },
            }, null);
            var active = Assert.Single(rules.GetActiveFileRules());
            Assert.Equal(ErrorTypes.TemporaryFiles, active.Category);

            var settings = new ScannerSettings(null);
            settings.WindowsFiles.IsTemporaryFilesEnabled = false;
            Assert.Empty(await new FileScanner(null, null).Scan(settings, rules.GetActiveFileRules(), CancellationToken.None));
            settings.WindowsFiles.IsTemporaryFilesEnabled = true;
            Assert.Single(await new FileScanner(null, null).Scan(settings, rules.GetActiveFileRules(), CancellationToken.None));
        }

        [Fact]
        public void RegistryDataIsReadAsThePathItNames()
        {
            Assert.Equal("/opt/app one/app.exe", RegistryScanner.PathOf("\"/opt/app one/app.exe\" /min"));
            Assert.Equal("/opt/app.exe", RegistryScanner.PathOf("/opt/app.exe --tray"));
            Assert.Equal("/opt/lib.dll", RegistryScanner.PathOf("/opt/lib.dll,0"));
            // no full path, nothing to check: such entries are never reported
            Assert.Null(RegistryScanner.PathOf("rundll32.exe shell32.dll,Control_RunDLL"));
            Assert.Null(RegistryScanner.PathOf(""));
        }

        [Fact]
        public async Task FilesInUseStayAndAreReportedWhileTheRestIsCleaned()
        {
            var free = NewFile(@"junk\a.tmp");
            var busy = NewFile(@"junk\b.tmp");
            var rules = new List<FileScanRule> { new FileScanRule { Category = ErrorTypes.TemporaryFiles, Folder = Path.Combine(_dir, "junk"), Pattern = "*.tmp" } };
            var errors = ErrorModel.Create((await new FileScanner(null, null).Scan(null, rules, CancellationToken.None)).Cast<IFix>().ToList()).ToList();
            var scanId = "Scan_" + Guid.NewGuid();
            var history = new CleanHistroyRepository(null) { ScanId = scanId };
            var fixer = new ErrorFixer(null, QuarantineService.Default, _keyPath + @"\Statistics", null);
            var statuses = new List<ErrorFixProgressStatus>();
            fixer.Subscribe(new Observer<ErrorFixProgressStatus>(statuses.Add));

            int fixedCount;
            // held open without sharing, as another program holds a file; Linux lets that be deleted, so it is also made immutable there
            using (File.Open(busy, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                SetImmutable(busy, true);
                try { fixedCount = await fixer.ErrorRepairStart(errors, history, CancellationToken.None); }
                finally { SetImmutable(busy, false); }
            }

            Assert.Equal(0, fixedCount);
            Assert.False(File.Exists(free));
            Assert.True(File.Exists(busy));
            var item = (FileErrorItem)Assert.Single(statuses).ErrorItem;
            Assert.True(item.LockedOnClean);
            Assert.Equal(FixItemEntryState.Locked, item.ItemState);
            Assert.Equal(Services.CleanSkipReason.InUse, item.FixResult.Reason);
            Assert.Equal(new[] { busy }, item.LockedFiles.Select(f => f.FullName));
            // what did go is in the history, the file in use is not
            Assert.Equal(new[] { free }, history.GetCleanHistory().Where(h => h.ScanId == scanId).Select(h => h.Name));
        }

        [Fact]
        public void SpywareThatCannotBeBackedUpIsRemovedOnlyWhenTheUserAgrees()
        {
            var blocked = NewFile("not-a-folder");
            var quarantine = new QuarantineService(blocked);
            var asked = new List<string>();
            try
            {
                QuarantineService.ConfirmRemovalWithoutBackup = (path, threat) => { asked.Add(threat); return false; };
                var kept = NewFile(@"a\tool.exe");
                Assert.False(quarantine.Quarantine(kept, "Test.Tool"));
                Assert.True(File.Exists(kept));

                QuarantineService.ConfirmRemovalWithoutBackup = (path, threat) => { asked.Add(threat); return true; };
                Assert.True(quarantine.Quarantine(kept, "Test.Tool"));
                Assert.False(File.Exists(kept));
                Assert.Equal(new[] { "Test.Tool", "Test.Tool" }, asked);
            }
            finally
            {
                QuarantineService.ConfirmRemovalWithoutBackup = null;
            }
        }

        static void SetImmutable(string path, bool on)
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix) return;
            using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("chattr", (on ? "+i " : "-i ") + "\"" + path + "\"") { UseShellExecute = false }))
                p.WaitForExit();
        }

        class Observer<T> : IObserver<T>
        {
            readonly Action<T> _next;
            public Observer(Action<T> next) { _next = next; }
            public void OnNext(T value) { _next(value); }
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }
    }
}
