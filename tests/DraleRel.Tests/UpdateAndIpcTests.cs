using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Services.AppUpdate;
using Services.Infrastructure;
using Services.IPC;
using Xunit;

namespace DraleRel.Tests
{
    /* The local pipe between the programs: a second start's request reaches the running copy. */
    public class IpcTests
    {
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

    /* A local HTTP server for the update clients: answers each path with the body the test gives. */
    sealed class LocalUpdateServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly string _oldBase = UpdateServer.ApiBase;
        public readonly Dictionary<string, string> Answers = new Dictionary<string, string>();
        public readonly List<string> Requests = new List<string>();

        public LocalUpdateServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var prefix = "http://localhost:" + port + "/";
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            UpdateServer.ApiBase = prefix;
        }

        void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); } catch (Exception) { return; }
                lock (Requests) Requests.Add(ctx.Request.Url.PathAndQuery);
                string body;
                lock (Answers) Answers.TryGetValue(ctx.Request.Url.AbsolutePath.TrimStart('/'), out body);
                ctx.Response.StatusCode = body == null ? 404 : 200;
                var bytes = Encoding.UTF8.GetBytes(body ?? "");
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            UpdateServer.ApiBase = _oldBase;
            try { _listener.Stop(); } catch (Exception) { }
        }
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
}
