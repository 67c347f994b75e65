using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Services;
using Services.Models.Antispyware;
using Services.Modes;
using Services.PcHealth;
using Services.Rescue;
using Xunit;

namespace DraleRel.Tests
{
    /* The new UI's own services: modes, PC health rules, and the Rescue Center's undo. */
    [Collection("ProductRegistry")]
    public class NewUiServicesTests
    {
        static ModeCandidate App(string name, bool window = true, int instances = 1, float cpu = 0) =>
            new ModeCandidate { ProcessName = name, ExePath = @"C:\Apps\" + name + ".exe", HasWindow = window, Instances = instances,
                App = new ProcessInfo { Name = name, CpuPercent = cpu, MemoryMB = 100 } };

        [Fact]
        public void GameModePlansFromCandidatesAppliesAndKeepsItsOptions()
        {
            TestData.Isolate();
            var svc = new ModesService();
            var saved = svc.LoadOptions();
            saved.GameAuto = true;
            saved.KeepRunning.Add("spotify.exe");
            svc.SaveOptions(saved);
            svc.SetKeepFor(Mode.Game, @"C:\Apps\telegram.exe", true);

            var read = svc.LoadOptions();
            Assert.True(read.GameAuto);
            Assert.Equal(new[] { "spotify.exe" }, read.KeepRunning);
            Assert.Equal(new[] { @"C:\Apps\telegram.exe" }, read.KeepFor[ModeOptions.Key(Mode.Game)]);

            var candidates = new List<ModeCandidate>
            {
                App("discord"), App("steam", instances: 3), App("code"), App("spotify"), App("telegram"),
                App("updater", window: false), App("defender"), App("vlc")
            };
            candidates[6].NeverTouch = "security";
            candidates[7].Sleeping = true;
            var plan = svc.Plan(Mode.Game, candidates);
            Func<string, ModePlanItem> of = n => plan.Single(i => i.Candidate.ProcessName == n);
            Assert.Equal(ModeAction.Sleep, of("discord").Action);
            Assert.Equal(ModeAction.FullClose, of("steam").Action);
            Assert.Equal(ModeAction.Sleep, of("updater").Action);
            Assert.Equal(AppKind.Background, of("updater").Kind);
            Assert.Equal("kept", of("code").Reason);
            Assert.Equal("kept", of("spotify").Reason);
            Assert.Equal("kept", of("telegram").Reason);
            Assert.Equal("protected", of("defender").Reason);
            Assert.Equal("asleep", of("vlc").Reason);

            try
            {
                var result = svc.Apply(Mode.Game, plan, false);
                Assert.Equal(3, result.AppsSlept);
                Assert.Equal("discord, steam, updater", result.Names);
                Assert.Equal(Mode.Game, ModesService.ActiveMode);
                Assert.True(ModesService.ScheduledWorkPaused);
                Assert.Equal(new[] { "discord", "steam", "updater" }, ModesService.State.SleptNames);
            }
            finally { svc.TurnOff(); }
            Assert.Equal(Mode.Off, ModesService.ActiveMode);
        }

        [Fact]
        public void ModesActOnTheirOwnKinds()
        {
            var chat = App("slack");
            var busy = App("someapp", cpu: 4);
            Assert.Equal(ModeAction.Sleep, ModeRules.Decide(Mode.Focus, chat, new string[0]).Action);
            Assert.Equal(ModeAction.None, ModeRules.Decide(Mode.Focus, App("winword"), new string[0]).Action);
            Assert.True(ModeRules.FocusKeeps(AppKind.Work));
            Assert.Equal(ModeAction.None, ModeRules.Decide(Mode.Streamer, chat, new string[0]).Action);
            Assert.Equal(ModeAction.Sleep, ModeRules.Decide(Mode.Battery, busy, new string[0]).Action);
            Assert.Equal(ModeAction.None, ModeRules.Decide(Mode.Battery, App("someapp", cpu: 0.2f), new string[0]).Action);
            Assert.Equal(ModeAction.None, ModeRules.Decide(Mode.Game, chat, new[] { "slack.exe" }).Action);
        }

        [Fact]
        public void HardwareReadingsGiveTheirLevels()
        {
            Assert.Equal(HealthLevel.Bad, PcHealthRules.Processor(95).Level);
            Assert.Equal(HealthLevel.Warn, PcHealthRules.Processor(75).Level);
            Assert.Equal(HealthLevel.Good, PcHealthRules.Processor(null).Level);
            Assert.Equal(HealthLevel.Warn, PcHealthRules.Memory(85).Level);
            Assert.Equal(HealthLevel.Bad, PcHealthRules.Storage(1000, 40).Level);
            Assert.Equal(HealthLevel.Good, PcHealthRules.Storage(1000, 300).Level);
            Assert.Equal(HealthLevel.Unknown, PcHealthRules.Storage(0, 0).Level);
        }

        [Fact]
        public void WindowsSupportIsJudgedOnTheDay()
        {
            var day = new DateTime(2026, 1, 15);
            Assert.Equal(HealthLevel.NeedsCare, PcHealthRules.SecurityUpdates(new PcHealthRules.OsFacts { Major = 10, Build = 19045, EsuEnrolled = false }, day).Level);
            Assert.Equal(HealthLevel.Healthy, PcHealthRules.SecurityUpdates(new PcHealthRules.OsFacts { Major = 10, Build = 19045, EsuEnrolled = true }, day).Level);
            Assert.Equal(HealthLevel.Outdated, PcHealthRules.SecurityUpdates(new PcHealthRules.OsFacts { Major = 10, EsuEnrolled = true }, new DateTime(2026, 9, 1)).Level);
            Assert.Equal(HealthLevel.Healthy, PcHealthRules.SecurityUpdates(new PcHealthRules.OsFacts { Major = 10, EditionId = "EnterpriseS" }, day).Level);
            Assert.Equal(HealthLevel.Healthy, PcHealthRules.SecurityUpdates(new PcHealthRules.OsFacts { Major = 10 }, new DateTime(2025, 6, 1)).Level);
            Assert.Equal(HealthLevel.NeedsCare, PcHealthRules.SecurityUpdates(new PcHealthRules.OsFacts { Major = 11, Build = 22631 }, day).Level);
            Assert.Equal(HealthLevel.Healthy, PcHealthRules.SecurityUpdates(new PcHealthRules.OsFacts { Major = 11, Build = 26100 }, day).Level);
            Assert.Equal(HealthLevel.Unknown, PcHealthRules.SecurityUpdates(new PcHealthRules.OsFacts(), day).Level);
            Assert.Equal(HealthLevel.NeedsCare, PcHealthRules.WindowsUpdate(60, false).Level);
            Assert.Equal(HealthLevel.NeedsCare, PcHealthRules.WindowsUpdate(10, true).Level);
            Assert.Equal(HealthLevel.Healthy, PcHealthRules.WindowsUpdate(10, false).Level);
            Assert.Equal(HealthLevel.Unknown, PcHealthRules.WindowsUpdate(null, false).Level);
        }

        [Fact]
        public void QuietSignalsAndTheVerdict()
        {
            // Boots of 40, 30, 50 and 35 seconds: the usual one is 35 (the median of the earlier three is 35).
            double? usual = PcHealthRules.Median(new double[] { 30, 50, 35 });
            Assert.Equal(35, usual);
            Assert.Equal(HealthLevel.Healthy, PcHealthRules.Startup(40, usual).Level);
            Assert.Equal(HealthLevel.NeedsCare, PcHealthRules.Startup(70, usual).Level);
            Assert.Equal(HealthLevel.NeedsCare, PcHealthRules.Stability(3, 2, 1).Level);
            Assert.Equal(HealthLevel.NeedsCare, PcHealthRules.Stability(0, 0, 20).Level);
            Assert.Equal(60, PcHealthRules.BatteryPercent(50000, 30000));
            Assert.Equal(HealthLevel.Warn, PcHealthRules.Battery(50000, 30000).Level);
            Assert.Equal(HealthLevel.NeedsCare, PcHealthRules.Battery(50000, 20000).Level);
            Assert.Equal(HealthLevel.Unknown, PcHealthRules.Battery(0, 0).Level);
            Assert.Equal(HealthLevel.NeedsCare, PcHealthRules.Drives(new List<string> { "Good", "Caution", "" }).Level);
            Assert.Equal(HealthLevel.Unknown, PcHealthRules.Drives(new List<string> { "" }).Level);
            var now = new DateTime(2026, 3, 10);
            Assert.True(PcHealthRules.NeedsMoreMemory(new[] { now, now.AddDays(-1), now.AddDays(-3) }, now, 8L << 30));
            Assert.False(PcHealthRules.NeedsMoreMemory(new[] { now, now.AddDays(-1), now.AddDays(-9) }, now, 8L << 30));

            var verdict = PcHealthRules.BuildVerdict(new List<HealthResult> { PcHealthRules.Processor(10), PcHealthRules.Memory(95), null, PcHealthRules.Stability(9, 0, 1) });
            Assert.False(verdict.AllGood);
            Assert.Contains("2", verdict.Bold);
            Assert.Contains("Memory, Stability", verdict.Rest);
            Assert.True(PcHealthRules.BuildVerdict(new List<HealthResult> { PcHealthRules.Processor(10), HealthResult.Unknown("Battery") }).AllGood);
        }

        [Fact]
        public void LowMemoryNoticeWaitsForTwoMinutesOfPressure()
        {
            var t = new DateTime(2026, 3, 10, 12, 0, 0, DateTimeKind.Utc);
            var watch = new LowMemoryWatch();
            Assert.False(watch.Sample(t, 90, 300, false, Mode.Off));
            Assert.False(watch.Sample(t.AddMinutes(1), 90, 300, false, Mode.Off));
            Assert.False(watch.Sample(t.AddMinutes(2), 90, 300, false, Mode.Game));
            Assert.True(watch.Sample(t.AddMinutes(2), 90, 300, false, Mode.Off));
            Assert.False(watch.Sample(t.AddMinutes(2), 90, 300, true, Mode.Off));
            watch.LastShownUtc = t.AddHours(-1);
            Assert.False(watch.Sample(t.AddMinutes(2), 90, 300, false, Mode.Off));

            var calm = new LowMemoryWatch();
            calm.Sample(t, 90, 0, false, Mode.Off);
            Assert.False(calm.Sample(t.AddMinutes(2), 90, 10, false, Mode.Off));
        }

        [Fact]
        public void SamplerAveragesAndMarksHighMemoryDays()
        {
            TestData.Isolate();
            var now = DateTime.UtcNow;
            PerfSampler.Add(now.AddMinutes(-20), 90, 50);
            PerfSampler.Add(now, 30, 95);
            Assert.Equal(30, PerfSampler.CpuAverage(TimeSpan.FromMinutes(5)));
            Assert.Equal(72.5, PerfSampler.MemoryAverage(TimeSpan.FromMinutes(25)));
            Assert.Contains(now.ToLocalTime().Date, PerfSampler.HighDays());
        }

        [Fact]
        public void ARecordedFixIsUndone()
        {
            using (var key = new TestProductKey())
            {
                string full = @"HKEY_CURRENT_USER\" + key.Path;
                using (var k = Registry.CurrentUser.CreateSubKey(key.Path)) k.SetValue("Setting", "old");
                string folder = TestData.NewFolder(), file = Path.Combine(folder, "notes.txt");
                File.WriteAllText(file, "keep me");
                var rc = new RescueCenter(TestData.NewFolder());

                var tx = rc.Begin("test", RescueTitle.Plural("Clean.Rescue.Title", 2));
                tx.KeepRegistryValue(full, "Setting");
                tx.KeepRegistryValue(full, "Added");
                tx.KeepFile(file);
                tx.Note(@"C:\gone", "cannot come back");
                tx.Commit();
                // The fix itself: the value changed, another added, the file removed.
                using (var k = Registry.CurrentUser.CreateSubKey(key.Path)) { k.SetValue("Setting", "new"); k.SetValue("Added", 1, RegistryValueKind.DWord); }
                File.Delete(file);

                var entry = rc.List().Single();
                Assert.Equal("Cleaned 2 items", entry.DisplayTitle);
                Assert.Empty(rc.Undo(entry.Id));
                using (var k = Registry.CurrentUser.OpenSubKey(key.Path))
                {
                    Assert.Equal("old", k.GetValue("Setting"));
                    Assert.Null(k.GetValue("Added"));
                }
                Assert.Equal("keep me", File.ReadAllText(file));
                Assert.Equal(new[] { "cannot come back" }, rc.LastSkipped);
                Assert.True(rc.List().Single().Undone);

                rc.Undo(entry.Id);
                Assert.NotNull(rc.LastRefused);
            }
        }

        [Fact]
        public void AFailedStepIsReportedAndTheEntryStays()
        {
            string folder = TestData.NewFolder(), file = Path.Combine(folder, "a.txt");
            File.WriteAllText(file, "x");
            var rc = new RescueCenter(TestData.NewFolder());
            var tx = rc.Begin("test", "title");
            tx.KeepFile(file);
            tx.Commit();
            File.Delete(tx.Entry.Steps[0].SavedAs);

            var failed = rc.Undo(tx.Entry.Id);
            Assert.Single(failed);
            Assert.False(rc.List().Single().Undone);
        }
    }
}
