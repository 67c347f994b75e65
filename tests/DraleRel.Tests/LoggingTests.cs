using System;
using System.IO;
using Services.Infrastructure;
using Xunit;

namespace DraleRel.Tests
{
    [Collection("ProductRegistry")]
    public class LoggingTests
    {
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
            using (new ProductKeySnapshot(LoggerNLog.LogReportsValue))
            {
                logger.IsLogReportsEnabled = false;
                logger.Fatal("switched off");
                Assert.False(new LoggerNLog(file, 0, false, true).IsLogReportsEnabled);
            }

            var text = File.ReadAllText(file);
            Assert.DoesNotContain("not written", text);
            Assert.Contains("disk {0} almost full", text);
            Assert.DoesNotContain("switched off", text);

            var named = new LoggerNLog();
            named.ConfigLogger("SmartScanLog-" + Guid.NewGuid().ToString("N") + ".txt", 0, false, false);
            named.Info("in the logs folder");
            Assert.Single(Directory.GetFiles(LoggerNLog.LogsFolder, "SmartScanLog-*.txt"));
        }
    }
}
