using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Services;
using Services.AppUpdate;
using Services.Definitions;
using Services.Reporsitories;
using Services.Utils;
using Services.Infrastructure;
using Services.IPC;
using Xunit;

namespace DraleRel.Tests
{
    /* The local pipe between the programs: a second start's request reaches the running copy. Each
       run takes its own pipe name, as other test runs on the machine share the default one. */
    public class IpcTests : IDisposable
    {
        readonly string _defaultName = IpcEndpoint.Name;

        public IpcTests() { IpcEndpoint.Name = "DraleRelTests-" + Guid.NewGuid().ToString("N"); }

        public void Dispose() { IpcEndpoint.Name = _defaultName; }

        [Fact]
        public void MessageReachesTheServerWithItsFields()
        {
            var received = new List<IpcMessageData>();
            using (var server = new IcpServerService(m => { received.Add(m); return true; }, () => false))
            {
                server.Start();
                var sent = new IpcMessageData
                {
                    IpcMessage = IpcMessage.ShowScreen,
                    Screen = StartScreen.ForArgs(new[] { "--idle", "--screen", "Ransomware" }),
                    FileToShred = @"C:\a b\x.txt",
                    IdleMode = true,
                    ScanOnly = true,
                    SourcePopup = "scan-notification",
                    SpywareFolder = @"C:\Users\me\Downloads",
                    UninstallPath = @"C:\Program Files\App\app.exe",
                };
                Assert.True(new IcpClientService().SendIpcEvent(sent));
                Assert.False(new IcpClientService().GetIdleState());

                var got = Assert.Single(received);
                Assert.Equal(IpcMessage.ShowScreen, got.IpcMessage);
                Assert.Equal("ransomware", got.Screen);
                Assert.Equal(sent.FileToShred, got.FileToShred);
                Assert.True(got.IdleMode && got.ScanOnly && !got.IsLorvoDor && !got.IsTelranix);
                Assert.Equal(sent.SourcePopup, got.SourcePopup);
                Assert.Equal(sent.SpywareFolder, got.SpywareFolder);
                Assert.Equal(sent.UninstallPath, got.UninstallPath);
            }
        }

        [Fact]
        public void WithoutServerTheSendFailsAndIdleCannotBeAsked()
        {
            var client = new IcpClientService { ConnectTimeoutMs = 300 };
            Assert.False(client.SendIpcEvent(new IpcMessageData { IpcMessage = IpcMessage.ShowMainWindow }));
            Assert.ThrowsAny<Exception>(() => client.GetIdleState());
        }

        [Fact]
        public void RefusedOrFailingHandlerCountsAsNotDelivered()
        {
            using (var server = new IcpServerService(m => { if (m.IpcMessage == IpcMessage.ShredFile) throw new InvalidOperationException(); return false; }))
            {
                server.Start();
                Assert.False(new IcpClientService().SendIpcEvent(new IpcMessageData { IpcMessage = IpcMessage.ScanFolder }));
                Assert.False(new IcpClientService().SendIpcEvent(new IpcMessageData { IpcMessage = IpcMessage.ShredFile }));
            }
        }

        [Theory]
        [InlineData(new[] { "--screen", "secrets" }, "secrets")]
        [InlineData(new[] { "/startscan", "--screen=GameReport" }, "gamereport")]
        [InlineData(new[] { "--screen" }, null)]
        [InlineData(new[] { "--screen", "--idle" }, null)]
        [InlineData(new[] { "/tuneup" }, null)]
        public void StartScreenReadsTheScreenSwitch(string[] args, string expected)
        {
            Assert.Equal(expected, StartScreen.ForArgs(args));
        }
    }

    /* The update clients pointed at the server stand-in (stubs/ServerStandIns) on a free loopback
       port; each answer the test gives is a file of that path in the stand-in's folder. */
    sealed class LocalUpdateServer : IDisposable
    {
        readonly ServerStandIns.StandInServer _server;
        readonly string _oldBase = UpdateServer.ApiBase;
        readonly string _oldCheckBase = UpdateServer.UpdateCheckBase;
        public readonly AnswerFiles Answers, Signatures;
        public List<string> Requests { get { return _server.Requests; } }

        public LocalUpdateServer()
        {
            _server = StandIn.Start(TestData.NewFolder());
            Answers = new AnswerFiles(_server.Folder, "");
            Signatures = new AnswerFiles(_server.Folder, ".sig");
            UpdateServer.ApiBase = _server.BaseAddress;
            UpdateServer.UpdateCheckBase = _server.BaseAddress + "check/";
        }

        public void Dispose()
        {
            UpdateServer.ApiBase = _oldBase;
            UpdateServer.UpdateCheckBase = _oldCheckBase;
            _server.Dispose();
        }
    }

    sealed class AnswerFiles
    {
        readonly string _folder, _suffix;
        public AnswerFiles(string folder, string suffix) { _folder = folder; _suffix = suffix; }

        string File(string path) { return Path.Combine(_folder, path.Replace('/', Path.DirectorySeparatorChar)) + _suffix; }

        public string this[string path]
        {
            set
            {
                Directory.CreateDirectory(Path.GetDirectoryName(File(path)));
                System.IO.File.WriteAllText(File(path), value);
            }
        }

        public void Remove(string path) { System.IO.File.Delete(File(path)); }
    }

    /* The program update: the latest version asked from the server and what the engine decides. */
    [Collection("UpdateServer")]
    public class AppUpdateTests
    {
        public AppUpdateTests() { TestData.Isolate(); }

        static string VersionAnswer(Version v) { return "{\"version\":\"" + v + "\",\"url\":\"http://localhost/setup.exe\"}"; }

        [Fact]
        public void NewerVersionOnTheServerIsPublishedAsAvailable()
        {
            using (var server = new LocalUpdateServer())
            {
                var engine = new AppUpdateEngine(new LoggerNoLog());
                var newer = new Version(engine.CurrentVersion.Major + 1, 0, 0, 0);
                server.Answers["updates/v2/version/latest"] = VersionAnswer(newer);
                var service = new AppUpdateService(engine);
                var states = new List<AppUpdateState>();
                var done = new ManualResetEventSlim();
                service.Subscribe(s => { lock (states) states.Add(s); if (s.Code != AppUpdateStateCode.Checking && states.Count > 1) done.Set(); });

                states[0].CheckForNewVersion();

                Assert.True(done.Wait(10000));
                var available = Assert.IsType<AppUpdateAvailableState>(states[states.Count - 1]);
                Assert.Equal(newer, available.LatestVersion);
                Assert.Equal(AppUpdateStateCode.Checking, states[1].Code);
            }
        }

        [Theory]
        [InlineData(1, UpdateAction.Install, UpdateAction.Offer)]
        [InlineData(0, UpdateAction.AlreadyLatest, UpdateAction.AlreadyLatest)]
        [InlineData(-1, UpdateAction.AlreadyLatest, UpdateAction.AlreadyLatest)]
        public void OnlyANewerVersionIsTaken(int offset, UpdateAction silent, UpdateAction shown)
        {
            using (var server = new LocalUpdateServer())
            {
                var engine = new AppUpdateEngine(new LoggerNoLog());
                var cur = engine.CurrentVersion;
                var offered = new Version(cur.Major + offset, Math.Max(cur.Minor, 0), Math.Max(cur.Build, 0), Math.Max(cur.Revision, 0));
                server.Answers["updates/v2/version/latest"] = VersionAnswer(offered);

                var latest = engine.GetLatestVersion();

                Assert.True(engine.ValidAnswer);
                Assert.Equal(offered, latest);
                Assert.Equal(silent, engine.Decide(latest, true));
                Assert.Equal(shown, engine.Decide(latest, false));
            }
        }

        [Fact]
        public void UpdaterFromTheProgramsContainerSeesTheNewerVersion()
        {
            using (var server = new LocalUpdateServer())
            {
                var builder = new Autofac.ContainerBuilder();
                Autofac.RegistrationExtensions.RegisterType<LoggerNoLog>(builder).As<Services.Interfaces.ILog>();
                Services.ModuleDefinition.ConfigureContainerBuilder(builder);
                using (var container = builder.Build())
                {
                    var updater = Autofac.ResolutionExtensions.Resolve<Services.Interfaces.IUpdaterService>(container);
                    var current = Autofac.ResolutionExtensions.Resolve<Services.Interfaces.IAppUpdateEngine>(container).CurrentVersion;
                    server.Answers["updates/v2/version/latest"] = VersionAnswer(current);
                    Assert.False(updater.NewAppVersionAvailable());
                    server.Answers["updates/v2/version/latest"] = VersionAnswer(new Version(current.Major, current.Minor + 1, 0, 0));
                    Assert.True(updater.NewAppVersionAvailable());
                }
            }
        }

        [Fact]
        public void InstallerNotMatchingTheOfferIsNotStarted()
        {
            using (var server = new LocalUpdateServer())
            {
                var engine = new AppUpdateEngine(new LoggerNoLog());
                var newer = new Version(engine.CurrentVersion.Major + 1, 0, 0, 0);
                server.Answers["updates/v2/version/latest"] = "{\"version\":\"" + newer + "\",\"url\":\"" + UpdateServer.ApiBase + "setup.exe\",\"sha256\":\"" + new string('0', 64) + "\"}";
                server.Answers["setup.exe"] = "not the offered installer";
                var service = new AppUpdateService(engine);
                Assert.Equal(UpdateAction.Install, engine.Decide(engine.GetLatestVersion(), true));

                new AppUpdateDownloadState(service, engine, newer).DownloadAndInstallUpdate();

                Assert.Equal(AppUpdateStateCode.Error, service.State.Code);
                Assert.Contains("/setup.exe", server.Requests);
                var dir = Path.Combine(Path.GetTempPath(), "DraleRelUpdate");
                Assert.False(File.Exists(Path.Combine(dir, "DraleRelSetup-" + newer + ".exe")));
                try { Directory.Delete(dir); } catch (IOException) { }
            }
        }

        [Fact]
        public void ProgramUpdateNowRunsTheUpdatePagesCheck()
        {
            using (var server = new LocalUpdateServer())
            {
                var engine = new AppUpdateEngine(new LoggerNoLog());
                server.Answers["updates/v2/version/latest"] = VersionAnswer(engine.CurrentVersion);
                var page = new FennoLin.ViewModels.AppUpdate.CheckForUpdatesViewModel(new AppUpdateService(engine), new DatabaseUpdateService(new LoggerNoLog()), null, null, null, null, null);
                Func<int> asked = () => { lock (server.Requests) return server.Requests.Count(r => r.Contains("version/latest")); };
                Func<bool> settled = () => page.StateInfo.Status == FennoLin.ViewModels.AppUpdate.AppUpdateCheckStatus.AlreadyUptodate && !page.DatabaseCheckingInProgress;
                Assert.True(SpinWait.SpinUntil(() => asked() == 1 && settled(), 10000));
                int updateButtonChecks = 0;
                page.UpdateCommand.CanExecuteChanged += (s, e) => Interlocked.Increment(ref updateButtonChecks);

                page.UpdateNow();

                Assert.True(SpinWait.SpinUntil(() => asked() == 2 && settled(), 10000));
                Assert.True(updateButtonChecks > 0);
                lock (server.Requests) Assert.DoesNotContain(server.Requests, r => r.Contains("setup"));
            }
        }

        [Fact]
        public void FreeVersionPopupReadsTheOfferedPackageFromUpdatesIni()
        {
            using (var server = new LocalUpdateServer())
            {
                server.Answers["check/updates.ini"] = "[Update]\r\n; latest package\r\nVersion = 5.5.0.3\r\nDate=2026-11-02\r\n";
                var check = new Services.HttpRequestUtils();
                check.CheckForUpdates();
                Assert.Equal("5.5.0.3", check.getUpdatePackageRemoteVersion());
                Assert.Equal("2026-11-02", check.getUpdatePackageRemoteVersionDate());

                server.Answers.Remove("check/updates.ini");
                check.CheckForUpdates();
                Assert.Null(check.getUpdatePackageRemoteVersion());
            }
        }

        [Fact]
        public void UnreadableOrMissingAnswerKeepsTheInstalledVersion()
        {
            using (var server = new LocalUpdateServer())
            {
                var engine = new AppUpdateEngine(new LoggerNoLog());
                server.Answers["updates/v2/version/latest"] = "<html>maintenance</html>";
                Assert.Null(engine.GetLatestVersion());
                Assert.False(engine.ValidAnswer);
                Assert.Equal(UpdateAction.AlreadyLatest, engine.Decide(null, true));

                server.Answers.Remove("updates/v2/version/latest");
                Assert.Null(engine.GetLatestVersion());
                Assert.False(engine.ValidAnswer);
            }
        }
    }

    /* The spyware definitions update: the server's additions and removals applied to the local database. */
    [Collection("UpdateServer")]
    public class DefinitionsUpdateTests : IDisposable
    {
        public DefinitionsUpdateTests()
        {
            TestData.Isolate();
            Clean();
        }

        public void Dispose() { Clean(); }

        static void Clean()
        {
            var dir = Path.GetDirectoryName(DeltaDefinitionUpdater.DatabaseFile);
            foreach (var f in new[] { "FennoLin.SPY.db", "definitions-state.json", "definitions-health.json" })
                File.Delete(Path.Combine(dir, f));
        }

        static string NewFile(string content)
        {
            var file = Path.Combine(TestData.NewFolder(), "sample.bin");
            File.WriteAllText(file, content);
            return file;
        }

        static string Md5(string file) { return FileSpywareDefinitionRepository.Hash(MD5.Create(), file); }

        static string Items(int version, params string[] items) { return "{\"version\":" + version + ",\"items\":[" + string.Join(",", items) + "]}"; }

        static string Item(string name, string md5) { return "{\"name\":\"" + name + "\",\"md5\":\"" + md5.ToUpperInvariant() + "\"}"; }

        [Fact]
        public void AdditionsAndRemovalsFromTheServerReachTheLocalDatabase()
        {
            string a = NewFile("spy a"), b = NewFile("spy b"), c = NewFile("spy c");
            using (var server = new LocalUpdateServer())
            {
                var service = new DatabaseUpdateService(new LoggerNoLog());
                var progress = new List<double>();
                service.DatabaseUpdateProgressUpdated += (s, e) => progress.Add(e.Progress);
                server.Answers["updates/v2/additions"] = Items(5, Item("Spy.A", Md5(a)), Item("Spy.B", Md5(b)));
                server.Answers["updates/v2/removals"] = Items(5);
                Assert.True(service.UpdatesAvailableSync());
                Assert.True(service.UpdateDatabase(false).Result);

                var repo = new FileSpywareDefinitionRepository();
                Assert.Equal("Spy.A", repo.LookupFile(a)?.Name);
                Assert.Equal("Spy.B", repo.LookupFile(b)?.Name);
                Assert.Equal(100, progress.Last());

                server.Answers["updates/v2/additions"] = Items(6, Item("Spy.C", Md5(c)));
                server.Answers["updates/v2/removals"] = Items(6, Item(null, Md5(a)));
                Assert.True(service.UpdateDatabase(true).Result);

                Assert.Null(repo.LookupFile(a));
                Assert.Equal("Spy.B", repo.LookupFile(b)?.Name);
                Assert.Equal("Spy.C", repo.LookupFile(c)?.Name);
                Assert.Contains("/updates/v2/additions?since=5", server.Requests);
                Assert.Equal(6, new DeltaDefinitionUpdater().LoadState().Version);
                Assert.False(service.AutoUpdateRunning || service.ManualUpdateRunning);

                server.Answers["updates/v2/additions"] = Items(6);
                server.Answers["updates/v2/removals"] = Items(6);
                Assert.False(service.UpdatesAvailableSync());
                Assert.NotNull(DefinitionsHealth.Load().LastCurrentUtc);
            }
        }

        [Fact]
        public void UnreadableAnswerLeavesTheDatabaseAndRecordsTheFailure()
        {
            string a = NewFile("spy a2");
            using (var server = new LocalUpdateServer())
            {
                var service = new DatabaseUpdateService(new LoggerNoLog());
                server.Answers["updates/v2/additions"] = Items(3, Item("Spy.A", Md5(a)));
                server.Answers["updates/v2/removals"] = "<html>busy</html>";

                Assert.False(service.UpdateDatabase(false).Result);
                Assert.False(service.UpdatesAvailableSync());

                Assert.False(File.Exists(DeltaDefinitionUpdater.DatabaseFile));
                Assert.NotNull(DefinitionsHealth.Load().LastFailureUtc);
                Assert.Null(DefinitionsHealth.Load().LastCurrentUtc);
                Assert.Equal(DateTime.MinValue, new DeltaDefinitionUpdater().LoadState().LastSuccessUtc);
            }
        }

        [Fact]
        public void WithAKeyOnlySignedAnswersAreTaken()
        {
            string a = NewFile("spy a3");
            var old = DeltaDefinitionUpdater.PublicKeyXml;
            using (var rsa = new RSACryptoServiceProvider(2048))
            using (var server = new LocalUpdateServer())
            {
                DeltaDefinitionUpdater.PublicKeyXml = rsa.ToXmlString(false);
                try
                {
                    var service = new DatabaseUpdateService(new LoggerNoLog());
                    string additions = Items(2, Item("Spy.A", Md5(a))), removals = Items(2);
                    server.Answers["updates/v2/additions"] = additions;
                    server.Answers["updates/v2/removals"] = removals;
                    Assert.False(service.UpdateDatabase(false).Result);

                    Func<string, string> sign = body => Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(body), CryptoConfig.MapNameToOID("SHA256")));
                    server.Signatures["updates/v2/additions"] = sign(additions);
                    server.Signatures["updates/v2/removals"] = sign(removals);
                    Assert.True(service.UpdateDatabase(false).Result);
                    Assert.Equal("Spy.A", new FileSpywareDefinitionRepository().LookupFile(a)?.Name);
                }
                finally
                {
                    DeltaDefinitionUpdater.PublicKeyXml = old;
                }
            }
        }
    }

    /* Which licence reminders the updater is started for. */
    public class ReminderTests
    {
        [Theory]
        [InlineData(RegistrationResponseTypes.NotRegistered, false, false, true, false)]
        [InlineData(RegistrationResponseTypes.NotRegistered, false, true, false, false)]
        [InlineData(RegistrationResponseTypes.Expired, false, false, false, true)]
        [InlineData(RegistrationResponseTypes.Expired, true, false, false, false)]
        [InlineData(RegistrationResponseTypes.RegisteredPaid, false, false, false, false)]
        [InlineData(RegistrationResponseTypes.RegisteredServerError, false, false, false, false)]
        public void LicenceStateAndChoicesPickTheReminders(RegistrationResponseTypes status, bool popupsOff, bool registerOff, bool register, bool renew)
        {
            var nags = ReminderService.NagsFor(status, popupsOff, registerOff);
            Assert.Equal(register, nags.Register);
            Assert.Equal(renew, nags.Renew);
        }
    }

    /* The options window's update cards: what the program and definitions checks show. */
    public class UpdateCardsTests
    {
        static readonly Version Installed = new Version(5, 4, 0, 1);

        [Theory]
        [InlineData("5.4.0.2", true, UpdateCards.ProgramState.Available)]
        [InlineData("5.4.0.1", true, UpdateCards.ProgramState.UpToDate)]
        [InlineData("5.3.9.9", true, UpdateCards.ProgramState.UpToDate)]
        [InlineData(null, false, UpdateCards.ProgramState.CheckFailed)]
        public void ProgramCardFollowsTheOfferedVersion(string offered, bool valid, UpdateCards.ProgramState expected)
        {
            var state = UpdateCards.ProgramStateOf(Installed, offered == null ? null : Version.Parse(offered), valid);
            Assert.Equal(expected, state);
            Assert.Equal(valid, UpdateCards.CheckSucceeded(state, true));
            Assert.False(UpdateCards.CheckSucceeded(state, false));
        }

        [Theory]
        [InlineData(2, null, UpdateCards.DatabaseState.Current)]
        [InlineData(10, null, UpdateCards.DatabaseState.Old)]
        [InlineData(2, 1, UpdateCards.DatabaseState.CheckFailed)]
        [InlineData(2, 3, UpdateCards.DatabaseState.Current)]
        [InlineData(null, null, UpdateCards.DatabaseState.Unknown)]
        public void DefinitionsCardFollowsTheLastSuccessAndFailure(int? currentDaysAgo, int? failedDaysAgo, UpdateCards.DatabaseState expected)
        {
            var now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
            DateTime? current = currentDaysAgo.HasValue ? now.AddDays(-currentDaysAgo.Value) : (DateTime?)null;
            DateTime? failed = failedDaysAgo.HasValue ? now.AddDays(-failedDaysAgo.Value) : (DateTime?)null;
            Assert.Equal(expected, UpdateCards.DatabaseStateOf(current, failed, now, TimeSpan.FromDays(7)));
            Assert.Equal(currentDaysAgo ?? 0, UpdateCards.DaysOld(current, now));
        }
    }

    /* The notice owed once after an update, kept under the product's registry key. */
    [Collection("ProductRegistry")]
    public class UpdateNoticeTests
    {
        [Fact]
        public void NoticeIsOwedOnceAfterAnUpdateAndNotAfterAFirstInstall()
        {
            using (new TestProductKey())
            {
                Assert.Null(UpdateNotice.Pending());
                Assert.Null(UpdateNotice.Pending());

                Services.Settings.ProductKey.Write(UpdateNotice.NoticedVersionValue, "0.0.0.1");
                Assert.Equal(Constants.AppVersion, UpdateNotice.Pending());
                Assert.Equal(3, UpdateNotice.WhatsNew(null).Count);

                UpdateNotice.MarkShown();
                Assert.Null(UpdateNotice.Pending());
            }
        }
    }

    /* The sites whose cookies are kept survive a restart of the program. */
    public class CookieExclusionTests
    {
        [Fact]
        public void ListChangesAreReadBackByANewInstance()
        {
            TestData.Isolate();
            File.Delete(CookieExclusionListService.FilePath);
            var list = new CookieExclusionListService(new LoggerNoLog());
            list.ExcludedCookies.Add("mail.example.com");
            list.ExcludedCookies.Add("bank.example.com");
            list.ExcludedCookies.Remove("mail.example.com");

            Assert.Equal(new[] { "bank.example.com" }, new CookieExclusionListService(new LoggerNoLog()).ExcludedCookies);
            File.Delete(CookieExclusionListService.FilePath);
        }
    }
}
