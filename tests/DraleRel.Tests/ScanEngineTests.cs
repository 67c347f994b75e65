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
using Services.Utils;
using Xunit;

namespace DraleRel.Tests
{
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

            using (var c = Container())
            {
                IEnumerable<IFix> fixes;
                var published = new List<IFix>();
                using (var scanner = c.Resolve<Func<IRegistryScanner>>()())
                {
                    scanner.Subscribe(new Observer<IEnumerable<IFix>>(b => published.AddRange(b)));
                    fixes = await scanner.Scan(c.Resolve<IScanningService>().Settings, rules.GetActiveRegistryRules(), CancellationToken.None);
                }
                var found = fixes.Cast<RegistryFix>().Select(f => f.Key + "|" + f.ValueName).OrderBy(s => s).ToList();
                Assert.Equal(new[] { Hkcu(@"App Paths\bad.exe") + "|", Hkcu("Run") + "|Bad" }, found);
                Assert.Equal(2, published.Count);

                var history = new CleanHistroyRepository(null) { ScanId = "Scan_" + Guid.NewGuid() };
                var errors = ErrorModel.Create(fixes.ToList()).ToList();
                Assert.Equal(2, await c.Resolve<Func<IErrorFixer>>()().ErrorRepairStart(errors, history, CancellationToken.None));
            }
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
                Assert.Equal(1, await c.Resolve<Func<IErrorFixer>>()().ErrorRepairStart(errors, history, CancellationToken.None));

                Assert.DoesNotContain(junk, File.Exists);
                Assert.True(File.Exists(fresh) && File.Exists(other));
                var line = Assert.Single(history.GetCleanHistory(), h => h.ScanId == scanId);
                Assert.Equal(folder + " | *.tmp", line.Name);
                Assert.Equal("Temporary Files", line.Category);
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
            Assert.Equal(1, await new ErrorFixer(null, quarantine).ErrorRepairStart(errors, null, CancellationToken.None));
            Assert.False(File.Exists(spy));

            var item = Assert.Single(quarantine.List());
            Assert.Equal(spy, item.OriginalPath);
            Assert.Equal("Test.Tool", item.ThreatName);
            Assert.True(quarantine.Restore(item.Id));
            Assert.Equal("not a real program", File.ReadAllText(spy));
            Assert.Empty(quarantine.List());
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
