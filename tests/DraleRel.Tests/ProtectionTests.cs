using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Services.Admin;
using Services.Blocker;
using Services.Infrastructure;
using Services.NetworkMonitor;
using Services.Ransomware;
using Xunit;

namespace DraleRel.Tests
{
    /* The service's protection hosts and the admin contract. Each test keeps the hosts' data under its
       own folder, and the admin pipe gets its own name, as other test runs share the default ones. */
    [Collection("AdminPipe")]
    public class ProtectionTests : IDisposable
    {
        readonly string _root = TestData.NewFolder();
        readonly string _defaultRoot = ProtectionHost.DataRoot;
        readonly string _defaultPipe = AdminServiceHost.PipeName;
        readonly string _noApp;

        public ProtectionTests()
        {
            ProtectionHost.DataRoot = Path.Combine(_root, "data");
            AdminServiceHost.PipeName = "DraleRelTests-" + Guid.NewGuid().ToString("N");
            _noApp = Path.Combine(_root, "app", "DraleRel.exe");
        }

        public void Dispose()
        {
            ProtectionHost.DataRoot = _defaultRoot;
            AdminServiceHost.PipeName = _defaultPipe;
            try { Directory.Delete(_root, true); } catch (Exception) { }
        }

        [Fact]
        public void Blocker_AsksAboutAnUnsignedProgram_AndStopsItWhenTheUserBlocks()
        {
            string exe = Path.Combine(_root, "tool");
            File.Copy("/bin/sleep", exe);
            using (var p = Process.Start(exe, "60"))
            using (var host = new BlockerHost(() => true, () => _noApp, new LoggerNoLog()))
            {
                var store = new BlockerStore();
                string id = host.Consider(exe, p.Id);

                var req = store.ReadRequest(id);
                Assert.Equal(exe, req.Path);
                Assert.Equal("Unsigned program", req.Reason);
                Assert.Contains("Unsigned", req.Flags);
                Assert.NotNull(req.Sha256);

                var answer = new BlockerAlertAnswer { Id = id, Allow = false, Remember = true };
                store.WriteAnswer(answer);
                host.Check();

                var res = store.WaitForResult(id, TimeSpan.FromSeconds(2));
                Assert.True(res.Stopped);
                // The popup's closing text tells what the host did.
                Assert.Equal("tool was blocked, now and from now on.", PopupResultText.ForBlocker(req.Reason, answer, res, "tool"));
                Assert.True(p.WaitForExit(5000));
                Assert.Contains(exe, store.LoadBlocked());
                Assert.Equal("Blocked by you", store.LoadActivity().First().Result);
                Assert.Null(store.ReadRequest(id));
            }
        }

        [Fact]
        public void Blocker_AllowedProgramIsNotAskedAgain_AndUnansweredRequestWaits()
        {
            string exe = Path.Combine(_root, "tool2");
            File.WriteAllText(exe, "not signed");
            using (var host = new BlockerHost(() => true, () => _noApp, new LoggerNoLog()))
            {
                var store = new BlockerStore();
                string id = host.Consider(exe, -1);
                host.Check();
                // No answer yet: the request stays open and nothing is decided.
                Assert.NotNull(store.ReadRequest(id));
                Assert.Empty(store.LoadActivity());

                var answer = new BlockerAlertAnswer { Id = id, Allow = true, Remember = true };
                store.WriteAnswer(answer);
                host.Check();
                var res = store.WaitForResult(id, TimeSpan.FromSeconds(2));
                Assert.True(res.Allowed);
                Assert.Equal("tool2 was allowed to run, now and from now on.", PopupResultText.ForBlocker("Unsigned program", answer, res, "tool2"));
                // A wait that ran out gives no result: the answer went, unconfirmed.
                Assert.Equal("Your answer about tool2 was sent, but DraleRel could not confirm it yet.", PopupResultText.ForBlocker("Unsigned program", answer, null, "tool2"));
                Assert.Equal(new[] { exe }, store.LoadAllowed());
                Assert.Null(host.Consider(exe, -1));
            }
        }

        [Fact]
        public void Shield_BurstOfChangesRaisesAnAlert_QuietFolderDoesNot()
        {
            string busy = TestData.NewFolder(), quiet = TestData.NewFolder();
            var shield = new RansomwareShield();
            var settings = shield.LoadSettings();
            RansomwareShield.AddFolder(settings, busy);
            RansomwareShield.AddFolder(settings, quiet);
            shield.SaveSettings(settings);
            using (var host = new RansomwareHost(() => true, () => _noApp, new LoggerNoLog()))
            {
                host.Check();
                File.WriteAllText(Path.Combine(quiet, "note.txt"), "one change");
                for (int i = 0; i < RansomwareHost.Threshold + 10; i++)
                    File.WriteAllText(Path.Combine(busy, "doc" + i + ".locked"), "x");

                var until = DateTime.UtcNow.AddSeconds(10);
                while (shield.LoadEvents().Count == 0 && DateTime.UtcNow < until) Thread.Sleep(200);
                Thread.Sleep(1000);

                var events = shield.LoadEvents();
                Assert.Single(events);
                Assert.Equal(busy, events[0].Source);
                Assert.StartsWith(busy, events[0].Target);
            }
        }

        [Fact]
        public void AdminContract_AppCallReachesTheServiceHostAndReturnsItsAnswer()
        {
            string err;
            Assert.Null(ProFeaturesViaService.Ask("netmon", "snapshot", null, out err));
            Assert.NotNull(err);

            using (var admin = new AdminServiceHost(_root, s => { }))
            using (var netmon = new NetMonHost(() => true, () => _noApp, new LoggerNoLog()))
            {
                admin.Start();
                ProFeaturesViaService.Register("netmon", netmon.Handle);

                string raw = ProFeaturesViaService.Ask("netmon", "snapshot", null, out err);
                var snap = JsonConvert.DeserializeObject<NetMonSnapshot>(raw);
                Assert.NotNull(snap.Programs);
                Assert.Null(err);

                Assert.Null(ProFeaturesViaService.Ask("nothere", "snapshot", null, out err));
                Assert.Equal("Not running: nothere", err);
                Assert.Null(ProFeaturesViaService.Ask("netmon", "nonsense", null, out err));
                Assert.Equal("Unknown request nonsense", err);
            }
        }

        [Fact]
        public void ProRequest_IsRefusedInAFreeCopy_AndNothingIsRun()
        {
            // A netsh of the test's own, first on the PATH, records each run.
            string bin = Path.Combine(_root, "bin"), runs = Path.Combine(_root, "netsh-runs"), path = Environment.GetEnvironmentVariable("PATH");
            Directory.CreateDirectory(bin);
            File.WriteAllText(Path.Combine(bin, "netsh"), "#!/bin/sh\necho \"$@\" >> '" + runs + "'\n");
            using (var chmod = Process.Start("chmod", "+x " + Path.Combine(bin, "netsh"))) chmod.WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            var service = new SydeFen.FennoLinUninstaller();
            var free = new ProtectionHost[] { new NetMonHost(service.IsLicensed, () => _noApp, new LoggerNoLog()),
                new Services.GameReport.GameReportHost(service.IsLicensed, () => _noApp, new LoggerNoLog()),
                new Services.SecretsGuard.SecretsGuardHost(service.IsLicensed, () => _noApp, new LoggerNoLog()) };
            var keys = new[] { "netmon", "game", "secrets" };
            try
            {
                using (var admin = new AdminServiceHost(_root, s => { }))
                using (var licensed = new NetMonHost(() => true, () => _noApp, new LoggerNoLog()))
                {
                    admin.Start();
                    string err;
                    for (int i = 0; i < keys.Length; i++)
                    {
                        free[i].Start();
                        ProFeaturesViaService.Register(keys[i], free[i].Handle);
                        Assert.Null(ProFeaturesViaService.Ask(keys[i], "block", "/opt/tool", out err));
                        Assert.Equal("Not licensed", err);
                    }
                    Assert.False(File.Exists(runs));

                    // Licensed, a quote in the path is refused before netsh; a plain path is blocked.
                    ProFeaturesViaService.Register("netmon", licensed.Handle);
                    Assert.Null(ProFeaturesViaService.Ask("netmon", "block", "/opt/tool\" dir=in", out err));
                    Assert.False(File.Exists(runs));
                    Assert.Equal("blocked", ProFeaturesViaService.Ask("netmon", "block", "/opt/tool", out err));
                    Assert.Contains("program=/opt/tool enable=yes", File.ReadAllText(runs));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                foreach (var h in free) h.Dispose();
            }
        }

        [Fact]
        public void HostStaysOff_WhileTheSafeModeFlagIsSet()
        {
            using (var blocker = new BlockerHost(() => true, () => _noApp, new LoggerNoLog()))
            {
                Services.Startup.SafeModeFlag.Set(true);
                blocker.Check();
                Assert.False(BlockerStatus.Running(null));
                Services.Startup.SafeModeFlag.Set(false);
                blocker.Check();
                Assert.True(BlockerStatus.Running(null));
            }
        }

        [Fact]
        public void EveryHostStaysIdle_WhenNotLicensed()
        {
            string folder = TestData.NewFolder();
            var shield = new RansomwareShield();
            var settings = shield.LoadSettings();
            RansomwareShield.AddFolder(settings, folder);
            shield.SaveSettings(settings);
            string exe = Path.Combine(_root, "tool3");
            File.WriteAllText(exe, "not signed");

            var blocker = new BlockerHost(() => false, () => _noApp, new LoggerNoLog());
            var shieldHost = new RansomwareHost(() => false, () => _noApp, new LoggerNoLog());
            var netmon = new NetMonHost(() => false, () => _noApp, new LoggerNoLog());
            var game = new Services.GameReport.GameReportHost(() => false, () => _noApp, new LoggerNoLog());
            var secrets = new Services.SecretsGuard.SecretsGuardHost(() => false, () => _noApp, new LoggerNoLog());
            using (blocker) using (shieldHost) using (netmon) using (game) using (secrets)
            {
                blocker.Start(); shieldHost.Start(); netmon.Start(); game.Start(); secrets.Start();
                blocker.Check(); shieldHost.Check(); netmon.Check(); game.Check(); secrets.Check();
                Assert.Null(blocker.Consider(exe, -1));
                for (int i = 0; i < RansomwareHost.Threshold + 10; i++)
                    File.WriteAllText(Path.Combine(folder, "doc" + i), "x");
                Thread.Sleep(2000);
            }
            Assert.Empty(shield.LoadEvents());
            Assert.False(BlockerStatus.Running(null));
            // Only the shield settings the test wrote are there.
            Assert.Equal(new[] { "settings.json" }, Directory.GetFiles(ProtectionHost.DataRoot, "*", SearchOption.AllDirectories).Select(Path.GetFileName));
        }
    }
}
