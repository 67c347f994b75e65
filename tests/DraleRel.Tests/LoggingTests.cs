using System;
using System.IO;
using Services.Infrastructure;
using Xunit;

namespace DraleRel.Tests
{
    [Collection("ProductRegistry")]
    public class LoggingTests : IDisposable
    {
        readonly TestProductKey _key = new TestProductKey();

        public void Dispose() { _key.Dispose(); }

        [Fact]
        public void ConfiguredFileReceivesErrorWithException()
        {
            var file = Path.Combine(TestData.NewFolder(), "app.log");
            var logger = new LoggerNLog(file, 0, false, true);

            logger.Error("repair failed", new InvalidOperationException("disk gone"));

            var text = File.ReadAllText(file);
            Assert.Contains("ERROR", text);
            Assert.Contains("repair failed", text);
            Assert.Contains("System.InvalidOperationException: disk gone", text);
        }

        [Fact]
        public void LevelAndSwitchDecideWhatIsWritten()
        {
            var dir = TestData.NewFolder();
            var file = Path.Combine(dir, "warn.log");
            var logger = new LoggerNLog(file, 3, false, true);
            logger.Info("not written");
            logger.Warning("disk {0} almost full");
            logger.IsLogReportsEnabled = false;
            logger.Fatal("switched off");
            Assert.False(new LoggerNLog(file, 0, false, true).IsLogReportsEnabled);

            var text = File.ReadAllText(file);
            Assert.DoesNotContain("not written", text);
            Assert.Contains("disk {0} almost full", text);
            Assert.DoesNotContain("switched off", text);
        }
    }
}

namespace DraleRel.Tests
{
    [Collection("ProductRegistry")]
    public class CrashReporterTests
    {
        static System.Net.HttpListener Listen(out int port)
        {
            var random = new Random();
            while (true)
            {
                port = random.Next(20000, 60000);
                var listener = new System.Net.HttpListener();
                listener.Prefixes.Add("http://localhost:" + port + "/");
                try { listener.Start(); return listener; }
                catch (System.Net.HttpListenerException) { listener.Close(); }
            }
        }

        [Fact]
        public void ReportSendsTheExceptionToTheDsnOnlyWhileReportingIsOn()
        {
            int port;
            var listener = Listen(out port);
            try
            {
                var received = System.Threading.Tasks.Task.Run(() =>
                {
                    var context = listener.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    var answer = System.Text.Encoding.UTF8.GetBytes("{\"id\":\"ev1\"}");
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                    return context.Request.Url.AbsolutePath + " " + context.Request.Headers["X-Sentry-Auth"] + " " + body;
                });
                CrashReporter.Init("http://pubkey@localhost:" + port + "/42");
                var error = new InvalidOperationException("service start failed");
                error.Data["Initializing Service"] = "";

                using (new TestProductKey())
                {
                    Services.Settings.ProductKey.Write(CrashReporter.SilentBugReportingValue, "0");
                    CrashReporter.Report(error, SharpRaven.Data.ErrorLevel.Warning);
                    Assert.Null(CrashReporter.LastEventId);
                    Assert.False(received.IsCompleted);

                    CrashReporter.ReportIgnoreSettings(error, SharpRaven.Data.ErrorLevel.Warning);
                }
                Assert.Equal("ev1", CrashReporter.LastEventId);
                Assert.True(received.Wait(5000));
                Assert.StartsWith("/api/42/store/ Sentry", received.Result);
                Assert.Contains("sentry_key=pubkey", received.Result);
                Assert.Contains("\"level\":\"warning\"", received.Result);
                Assert.Contains("service start failed", received.Result);
                Assert.Contains("Initializing Service", received.Result);
            }
            finally { listener.Close(); }
        }

        [Fact]
        public void BadDsnOrUnreachableServerIsSwallowed()
        {
            CrashReporter.Init("<SENTRY_DSN>");
            CrashReporter.ReportIgnoreSettings(new Exception("x"), SharpRaven.Data.ErrorLevel.Error);
            Assert.Null(CrashReporter.LastEventId);

            CrashReporter.Init("https://key@crash.vendor.example/7");
            CrashReporter.ReportIgnoreSettings(new Exception("x"), SharpRaven.Data.ErrorLevel.Error);
            Assert.Null(CrashReporter.LastEventId);
        }
    }
}
