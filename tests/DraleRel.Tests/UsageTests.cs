using System;
using System.Collections.Generic;
using System.IO;
using Services.Usage;
using Xunit;

namespace DraleRel.Tests
{
    public class UsageTests
    {
        public UsageTests() { TestData.Isolate(); }

        static string Line(DateTime local, string kind, string exe)
        {
            return local.ToUniversalTime().ToString("o") + "\t" + kind + "\t" + exe;
        }

        [Fact]
        public void LastUseComesFromTheNewestEvidenceThatCounts()
        {
            var now = DateTime.Now;
            var file = Path.Combine(TestData.NewFolder(), "usage.log");
            File.WriteAllLines(file, new[]
            {
                Line(now.AddDays(-30), "used", @"C:\Apps\Edit\edit.exe"),
                Line(now.AddDays(-3), "running", @"C:\Apps\Edit\edit.exe"),
                Line(now.AddDays(-20), "used", @"C:\Apps\Edit\plugins\helper.exe"),
                "not a line",
            });
            var log = UsageLog.Read(file);
            var sources = new LastUsedSources(log,
                new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase) { { "EDIT.EXE", now.AddDays(-10) } },
                new[] { new KeyValuePair<string, DateTime>(@"C:\Apps\Edit\edit.exe", now.AddDays(-5)) });

            Assert.Equal(now.AddDays(-30).Date, log.FirstDay);
            Assert.Equal(3, log.WatchedDays);

            // seen running 3 days ago: the newest, unless the program starts with Windows
            var plain = sources.Decide(sources.For(@"C:\Apps\Edit\edit.exe", false, false));
            Assert.Equal("running", plain.Source);
            var autostart = sources.Decide(sources.For(@"C:\Apps\Edit\edit.exe", true, false));
            Assert.Equal("userassist", autostart.Source);
            Assert.Equal("5 days ago", autostart.Label);

            // only what the user did: UserAssist and the log's use
            var userOnly = sources.Decide(sources.For(@"c:\apps\edit\EDIT.exe", false, true));
            Assert.Equal("userassist", userOnly.Source);

            // a folder takes the evidence of every program below it
            var folder = sources.For(@"C:\Apps\Edit", false, true);
            Assert.Equal(now.AddDays(-20), folder.LogLast.Value, TimeSpan.FromSeconds(1));
            var any = sources.ForAny(new[] { @"C:\Other\x.exe", @"C:\Apps\Edit\plugins\helper.exe" }, false, true);
            Assert.Equal("log", sources.Decide(any).Source);
        }

        [Fact]
        public void ProgramListsGetTheLastUseOfTheirFolders()
        {
            var file = Path.Combine(TestData.NewFolder(), "usage.log");
            var used = DateTime.Now.AddDays(-200);
            File.WriteAllLines(file, new[] { Line(used, "used", @"C:\Apps\Old\old.exe") });
            var apps = new List<Services.Model.Uninstaller.InstalledAppModel>
            {
                new Services.Model.Uninstaller.InstalledAppModel { Name = "Old", Path = @"C:\Apps\Old" },
                new Services.Model.Uninstaller.InstalledAppModel { Name = "New", Path = @"C:\Apps\New" },
            };
            Services.Uninstaller.UninstallerService.FillLastUse(apps, new LastUsedSources(UsageLog.Read(file), null, null));
            Assert.Equal(used, apps[0].LastUseTime.Value, TimeSpan.FromSeconds(1));
            Assert.Null(apps[1].LastUseTime);
        }

        [Fact]
        public void WithoutEvidenceOnlyALongLogSaysNotUsed()
        {
            var file = Path.Combine(TestData.NewFolder(), "usage.log");
            var lines = new List<string>();
            for (int d = 20; d >= 1; d--) lines.Add(Line(DateTime.Now.AddDays(-d), "used", @"C:\Other\other.exe"));
            File.WriteAllLines(file, lines);

            var watched = new LastUsedSources(UsageLog.Read(file), null, null);
            var result = watched.Decide(watched.For(@"C:\Apps\never.exe", false, false));
            Assert.True(result.Known);
            Assert.Equal("none", result.Source);
            Assert.Equal("Not used in 20 days", result.Label);

            File.WriteAllLines(file, lines.GetRange(10, 10));
            var learning = new LastUsedSources(UsageLog.Read(file), null, null);
            Assert.False(learning.Decide(learning.For(@"C:\Apps\never.exe", false, false)).Known);
            // no log at all
            Assert.Equal(0, UsageLog.Read(Path.Combine(TestData.NewFolder(), "missing.log")).WatchedDays);
        }

        [Fact]
        public void AgoWordsDaysWeeksMonthsAndYears()
        {
            var now = new DateTime(2024, 6, 30, 9, 0, 0);
            Assert.Equal("Never", LastUsedRules.Ago(null, now));
            Assert.Equal("Today", LastUsedRules.Ago(now.AddHours(-8), now));
            Assert.Equal("Yesterday", LastUsedRules.Ago(now.AddHours(-10), now));
            Assert.Equal("13 days ago", LastUsedRules.Ago(now.AddDays(-13), now));
            Assert.Equal("2 weeks ago", LastUsedRules.Ago(now.AddDays(-14), now));
            Assert.Equal("2 months ago", LastUsedRules.Ago(now.AddDays(-60), now));
            Assert.Equal("1 year ago", LastUsedRules.Ago(now.AddDays(-400), now));
        }

        [Theory]
        [InlineData("\"C:\\Program Files\\App\\app.exe\" --tray", "C:\\Program Files\\App\\app.exe")]
        [InlineData("C:\\Tools\\run.EXE /min", "C:\\Tools\\run.EXE")]
        [InlineData("rundll32 shell32.dll,Control_RunDLL", null)]
        [InlineData("C:\\Tools\\script.cmd", null)]
        [InlineData("  ", null)]
        public void ExeIsTakenFromCommandLines(string command, string exe)
        {
            Assert.Equal(exe, LastUsedRules.ExeFrom(command));
        }
    }
}
