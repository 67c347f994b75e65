using System;
using Services;
using Xunit;

namespace DraleRel.Tests
{
    public class ServicesRootTests
    {
        public ServicesRootTests() { TestData.Isolate(); }

        [Fact]
        public void ScheduledTasksRunTheSwitchesTheProgramsRead()
        {
            // Scan: remove all, check only, notify (through the updater's reminder popup).
            Assert.Equal("/startscan", SchedulerUtils.ScanArguments(0));
            Assert.Equal("/startscan --scanonly", SchedulerUtils.ScanArguments(1));
            Assert.Equal("--autoscanreminder", SchedulerUtils.ScanArguments(2));
            Assert.Equal("/tuneup", SchedulerUtils.TuneupArguments(0));
            Assert.Equal("--autotuneupreminder", SchedulerUtils.TuneupArguments(1));
            Assert.EndsWith("DraleRelUpdater.exe", SchedulerUtils.EvlaNexPath);
        }

        [Fact]
        public void TwelveHourTimesBecomeTimesOnTheStartDate()
        {
            var day = new DateTime(2026, 3, 9, 17, 45, 0);
            Assert.Equal(new DateTime(2026, 3, 9, 15, 5, 0), SchedulerUtils.GetAMPMto24("3", "5", "PM", day));
            Assert.Equal(new DateTime(2026, 3, 9, 0, 30, 0), SchedulerUtils.GetAMPMto24("12", "30", "AM", day));
            Assert.Equal(new DateTime(2026, 3, 9, 12, 0, 0), SchedulerUtils.GetAMPMto24("12", "0", "PM", day));
        }

        [Fact]
        public void DailyTaskIsDueOnItsLastIntervalDay()
        {
            var start = new DateTime(2026, 3, 1, 9, 0, 0);
            Assert.Equal(new DateTime(2026, 3, 7, 9, 0, 0), SchedulerUtils.LastDue(start, 3, new DateTime(2026, 3, 9, 8, 0, 0)));
            Assert.Null(SchedulerUtils.LastDue(start, 1, new DateTime(2026, 2, 28)));
        }

        [Fact]
        public void SchedulerCallsFailOrAnswerNoWithoutTheWindowsTaskService()
        {
            // Reading a task that cannot be reached answers "not missed" and "not started".
            Assert.False(SchedulerUtils.DailyScheduledTaskMissed("DraleRel Tests " + Guid.NewGuid()));
            Assert.False(new SchedulerUtils("/nowhere/DraleRel.exe").StartSkipUACTask());
        }

        [Fact]
        public void ShredListIndexesMapToShredTypesBothWays()
        {
            Assert.Equal(ShredType.SimpleDeletion, ShredTypes.ForSettingsIndex(0));
            Assert.Equal(ShredType.Overwrite7, ShredTypes.FileDeleteTypeForSettingsIndex(2));
            Assert.Equal(ShredType.Overwrite35, ShredTypes.ForShredderIndex(2));
            foreach (var i in new[] { 0, 1, 2 })
                Assert.Equal(i, ShredTypes.SettingsIndexOf(ShredTypes.ForSettingsIndex(i)));
            // Out-of-range indexes fall back to the first choice; 35 passes shows as the strongest setting.
            Assert.Equal(ShredType.SimpleDeletion, ShredTypes.ForSettingsIndex(7));
            Assert.Equal(ShredType.Overwrite3, ShredTypes.ForShredderIndex(-1));
            Assert.Equal(2, ShredTypes.SettingsIndexOf(ShredType.Overwrite35));
            Assert.Equal(0, ShredTypes.SettingsIndexOf(ShredType.Bleach));
        }
    }
}
