using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DraleRel.SetupReport;
using ServerStandIns;
using Xunit;

namespace DraleRel.Tests
{
    static class StandIn
    {
        /* Starts the server stand-in on a free loopback port, serving the folder. */
        public static StandInServer Start(string folder)
        {
            while (true)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                try { return new StandInServer(port, folder); }
                catch (HttpListenerException) { }
                catch (SocketException) { }
            }
        }
    }

    public class ServerSettingTests
    {
        [Fact]
        public void TheSettingTakesTheBaseAndKeepsWhatFollowsTheHostAsWritten()
        {
            var old = Environment.GetEnvironmentVariable(Services.Definitions.ServerSetting.Variable);
            Environment.SetEnvironmentVariable(Services.Definitions.ServerSetting.Variable, "http://127.0.0.1:8790/");
            try
            {
                Assert.Equal("http://127.0.0.1:8790", Services.Definitions.ServerSetting.At("http://api.vendor.example"));
                Assert.Equal("http://127.0.0.1:8790/fennolin/x.php?a=1", Services.Definitions.ServerSetting.At("https://Api.Vendor.example:443/fennolin/x.php?a=1"));
            }
            finally { Environment.SetEnvironmentVariable(Services.Definitions.ServerSetting.Variable, old); }
        }
    }

    /* The setup-report tool, run as its own process with the setting pointing it at the stand-in. */
    public class SetupReportSendTests
    {
        static int Run(string server, string dir, string outDir)
        {
            var exe = typeof(ReportCore).Assembly.Location;
            bool mono = Type.GetType("Mono.Runtime") != null;
            var start = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + "--send \"" + Path.Combine(dir, "facts.txt") + "\" \"" + Path.Combine(dir, "setup.log") + "\" \"" + outDir + "\"")
            { UseShellExecute = false };
            start.EnvironmentVariables["DRALEREL_SERVER"] = server;
            using (var process = Process.Start(start))
            {
                process.WaitForExit(60000);
                return process.ExitCode;
            }
        }

        [Fact]
        public void SendPostsTheEnvelopeToTheStandInAndFallsBackToAFileWhenItIsDown()
        {
            var dir = TestData.NewFolder();
            var outDir = Path.Combine(dir, "out");
            File.WriteAllText(Path.Combine(dir, "facts.txt"), "step=Copy files\nerror=Access denied\n");
            File.WriteAllText(Path.Combine(dir, "setup.log"), "==== run 1\nCopy files failed\n");
            string address;
            using (var server = StandIn.Start(TestData.NewFolder()))
            {
                address = server.BaseAddress;
                Assert.Equal(0, Run(address, dir, outDir));
                var stored = Directory.GetFiles(Path.Combine(server.Folder, "received")).Single();
                Assert.Contains("\"step\":\"Copy files\"", File.ReadAllText(stored));
                Assert.Contains("/api/PROJECT_ID/envelope/", server.Requests);
                Assert.False(Directory.Exists(outDir));
            }

            Assert.Equal(1, Run(address, dir, outDir));
            Assert.Single(Directory.GetFiles(outDir, "install-report-*.json"));
        }
    }
}
