using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Services.DiskHealth;
using Services.Utils;
using Xunit;
using static Services.Utils.ResultRows;

namespace DraleRel.Tests
{
    public class StatusAndScanRulesTests
    {
        public StatusAndScanRulesTests() { TestData.Isolate(); }

        // ---- settings in the registry

        [Fact]
        public void RegistrySettingsRoundTripWithDefaultsAndIgnoredFiles()
        {
            var saved = RegistryUtils.SettingsKey;
            RegistryUtils.SettingsKey = @"Software\DraleRelTests\" + Guid.NewGuid().ToString("N");
            try
            {
                Assert.True(RegistryUtils.GetRegistrySettingValue("IsLogReportsEnabled", true, true));
                RegistryUtils.SetRegistrySettingValue("IsLogReportsEnabled", false);
                RegistryUtils.SetRegistrySettingValue("ScanNotificationCount", "3");
                RegistryUtils.SetRegistryKeyValue("Broken", "not a flag");
                using (var k = Registry.CurrentUser.OpenSubKey(RegistryUtils.SettingsKey))
                    Assert.Equal("0", k.GetValue("IsLogReportsEnabled"));   // the service's flag form
                Assert.False(RegistryUtils.GetRegistrySettingValue("IsLogReportsEnabled", true, true));
                Assert.Equal(3, RegistryUtils.GetRegistryKeyValue<int>("ScanNotificationCount"));
                Assert.False(RegistryUtils.GetRegistrySettingValue("Broken", true));   // stored but unreadable: the error value
                Assert.Null(RegistryUtils.GetFennoLinRegistryKeyValue<object>("EnableScheduling"));

                var batch = RegistryUtils.GetRegistrySettingValues(new[] { "IsLogReportsEnabled", null, "Missing" }, true);
                Assert.Equal(new[] { "IsLogReportsEnabled" }, batch.Keys.ToArray());
                Assert.False(batch["IsLogReportsEnabled"]);

                var dir = TestData.NewFolder();
                var file = Path.Combine(dir, "keep.txt");
                File.WriteAllText(file, "x");
                RegistryUtils.SaveIgnoredFilesSettings(new List<string> { file, dir, Path.Combine(dir, "gone.txt") });
                Assert.Equal(3, RegistryUtils.GetIgnoredFilesSettings(false).Count);
                Assert.Equal(new[] { file, dir }, RegistryUtils.GetIgnoredFilesSettings(true));
                RegistryUtils.ClearIgnoredFilesSettings();
                Assert.Empty(RegistryUtils.GetIgnoredFilesSettings(false));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(RegistryUtils.SettingsKey, false);
                RegistryUtils.SettingsKey = saved;
            }
        }

        // ---- the protection status panel

        [Fact]
        public void ProtectionStatusRules()
        {
            var now = new DateTime(2026, 3, 10, 12, 0, 0, DateTimeKind.Utc);
            var fresh = new DefinitionsHealth.Record { LastCurrentUtc = now.AddDays(-1) };
            Func<ProtectionStatus.Inputs> pro = () => new ProtectionStatus.Inputs { IsPro = true, BlockerKillSwitchOn = true, BlockerSettingOn = true, BlockerServiceRunning = true, Definitions = fresh };

            var free = ProtectionStatus.Evaluate(new ProtectionStatus.Inputs(), now);
            Assert.Equal(ProtectionStatus.Level.Unprotected, free.Level);
            Assert.Equal(new[] { ProtectionStatus.Fix.Protect }, free.Issues.Select(i => i.Fix).ToArray());

            var ok = ProtectionStatus.Evaluate(pro(), now);
            Assert.Equal(ProtectionStatus.Level.Protected, ok.Level);
            Assert.Empty(ok.Issues);

            var off = pro(); off.BlockerSettingOn = false; off.Definitions = new DefinitionsHealth.Record { LastCurrentUtc = now.AddDays(-30) };
            var r = ProtectionStatus.Evaluate(off, now);
            Assert.Equal(ProtectionStatus.Level.Unprotected, r.Level);
            Assert.Equal(new[] { ProtectionStatus.Fix.EnableProtection, ProtectionStatus.Fix.UpdateDefinitions }, r.Issues.Select(i => i.Fix).ToArray());

            var stopped = pro(); stopped.BlockerServiceRunning = false; stopped.LicenseUnverified = true;
            r = ProtectionStatus.Evaluate(stopped, now);
            Assert.Equal(ProtectionStatus.Level.PartiallyProtected, r.Level);
            Assert.Equal(new[] { ProtectionStatus.Fix.Activate, ProtectionStatus.Fix.EnableProtection }, r.Issues.Select(i => i.Fix).ToArray());

            // withdrawn by the server: the blocker is not the user's problem
            var withdrawn = pro(); withdrawn.BlockerKillSwitchOn = false; withdrawn.BlockerSettingOn = false; withdrawn.BlockerServiceRunning = false;
            Assert.Equal(ProtectionStatus.Level.Protected, ProtectionStatus.Evaluate(withdrawn, now).Level);
        }

        // ---- Secure and Tune-up card status lines

        [Fact]
        public void SecureAndTuneupStatusTones()
        {
            var tone = SecureStatus.Tone.Neutral;
            Assert.Contains("2", SecureStatus.Notifications(6, 2, ref tone));
            Assert.Equal(SecureStatus.Tone.Warn, tone);
            SecureStatus.Notifications(0, 0, ref tone);
            Assert.Equal(SecureStatus.Tone.Good, tone);
            Assert.Null(SecureStatus.AntiTrack(0, 0, ref tone));
            Assert.Equal(SecureStatus.Tone.Neutral, tone);
            SecureStatus.AntiTrack(2, 5, ref tone);
            Assert.Equal(SecureStatus.Tone.Warn, tone);

            Assert.Null(TuneupStatus.MyPc(null, ref tone));
            TuneupStatus.MyPc(0, ref tone);
            Assert.Equal(SecureStatus.Tone.Good, tone);
            TuneupStatus.MyPc(3, ref tone);
            Assert.Equal(SecureStatus.Tone.Warn, tone);

            Assert.Null(TuneupStatus.Bloatware(null, out bool good));
            Assert.False(good);
            TuneupStatus.Bloatware(0, out good);
            Assert.True(good);

            TuneupStatus.Disk(new[] { DiskVerdict.Good, DiskVerdict.Caution }, out bool warn);
            Assert.True(warn);
            Assert.NotNull(TuneupStatus.Disk(new[] { DiskVerdict.Good }, out warn));
            Assert.False(warn);
            Assert.Null(TuneupStatus.Disk(new[] { DiskVerdict.Unreadable }, out warn));

            var now = DateTime.UtcNow;
            Assert.NotEqual(TuneupStatus.Repair(null, now), TuneupStatus.Repair(now, now));
            Assert.Contains("5", TuneupStatus.Repair(now.AddDays(-5), now));
            Assert.Null(TuneupStatus.Duplicates(null, b => b.ToString()));
            Assert.Contains("2048", TuneupStatus.Duplicates(new TuneupStatus.DuplicatesRecord { Bytes = 2048 }, b => b.ToString()));
        }

        // ---- result rows built from scan results

        [Fact]
        public void ResultRowStatesFromScanOutcomes()
        {
            Assert.Equal(ResultRowState.Found, StateOf(false, false, true, CategoryOutcome.Completed, 12));
            Assert.Equal(ResultRowState.Clean, StateOf(false, false, true, CategoryOutcome.Checked, 0));
            Assert.Equal(ResultRowState.NotChecked, StateOf(false, ran: false, found: false, shown: 5));
            Assert.Equal(ResultRowState.Cut, StateOf(false, false, true, CategoryOutcome.Unfinished, 4));
            Assert.Equal(ResultRowState.NotChecked, StateOf(false, false, true, CategoryOutcome.Unfinished, 0));
            Assert.Equal(ResultRowState.NotOffer, StateOf(true, false, true, CategoryOutcome.Checked, 0));
            Assert.False(IsShown(StateOf(false, true, true, CategoryOutcome.Checked, 3)));   // feature off

            Assert.Equal(ResultRowState.ProgramCandidate, SoftwareState(ResultRowState.Found));
            Assert.Equal(ResultRowState.Optional, DriversState(ResultRowState.Clean, 3));
            Assert.Equal(ResultRowState.Found, DriversState(ResultRowState.Found, 3));
            Assert.Null(ItemsText(ResultRowState.Clean, 0));
            Assert.Contains("5", ItemsText(ResultRowState.Optional, DriversItems(2, 3)));
            Assert.True(DefaultChecked(ResultRowState.Found));
            Assert.False(DefaultChecked(ResultRowState.Optional));

            var states = new[] { ResultRowState.Clean, ResultRowState.NotChecked, ResultRowState.Found, ResultRowState.Optional };
            Assert.Equal(new[] { ResultRowState.Found, ResultRowState.Optional, ResultRowState.NotChecked, ResultRowState.Clean }, states.OrderBy(Order).ToArray());

            var shown = new List<KeyValuePair<ResultRowState, int>>
            {
                new KeyValuePair<ResultRowState, int>(ResultRowState.Found, 7),
                new KeyValuePair<ResultRowState, int>(ResultRowState.Optional, DriversHeadlineCount(ResultRowState.Optional, 3)),
                new KeyValuePair<ResultRowState, int>(ResultRowState.Clean, 0)
            };
            Assert.Equal(7, Headline(shown));
            Assert.False(IsCleanPc(shown));
            Assert.True(IsCleanPc(shown.Where(p => p.Key == ResultRowState.Clean).ToList()));

            Assert.True(CategoryCompleted("junk", true, false, false, false));
            Assert.False(CategoryCompleted("junk", true, true, false, false));
            Assert.False(CategoryCompleted("software", true, false, true, true));
        }

        [Fact]
        public void ResultTotalsCountOnlyTickedSelectableRows()
        {
            var rows = new[]
            {
                new RowNumbers { State = ResultRowState.Found, Checked = true, Selectable = true, Shown = 10, Selected = 4, Bytes = 1000, SelectedBytes = 400 },
                new RowNumbers { State = ResultRowState.Found, Checked = false, Selectable = true, Shown = 5, Selected = 5, Bytes = 500, SelectedBytes = 500 },
                new RowNumbers { State = ResultRowState.ProgramCandidate, Checked = true, Selectable = false, Shown = 2, Selected = 2 },
                new RowNumbers { State = ResultRowState.NotChecked }
            };
            var t = Sum(rows);
            Assert.Equal(17, t.Count);
            Assert.Equal(4, t.SelectedCount);
            Assert.Equal(400, t.SelectedBytes);
            Assert.Equal(1, t.NotChecked);

            var lines = TotalLines(t, b => b + " B", 0, new List<string>(), false);
            Assert.Equal("400 B", lines.Size);
            Assert.Contains("400 B", lines.Summary);
            Assert.Equal(SelectedSummary(0, "0 B", 0), TotalLines(Sum(rows.Skip(1)), b => b + " B", 0, new List<string>(), false).Summary);
            Assert.Equal(Tuple.Create(true, true), GroupBox(4, 10));
            Assert.Equal(Tuple.Create(false, false), GroupBox(0, 10));
        }

        [Fact]
        public void BrowsersHeldOpenAreNamedFromSkippedItems()
        {
            var skips = new List<ScanSkip> { new ScanSkip("Temp\\a.tmp", "too slow"), new ScanSkip("Firefox cookies", "in use") };
            Assert.Equal("Firefox", BrowserInUse(skips));
            Assert.Null(BrowserInUse(new List<ScanSkip> { new ScanSkip("Firefox cookies", "too slow") }));
            Assert.Equal(new[] { "Chrome", "Edge" }, BrowsersOf(new[] { "Chrome cookies", "Chrome history", "Edge cookies", "Other" }));
            Assert.Null(OpenBrowsersNote(new string[0], null, new List<string>(), null));
            var note = OpenBrowsersNote(new[] { "Chrome" }, new List<string> { "Edge" }, null, null);
            Assert.Contains("Chrome", note);
            Assert.Contains("Edge", note);
        }

        // ---- the scan watchdog, timing and progress

        [Fact]
        public void WatchdogRecordsCompletedAndCutOffCategories()
        {
            ScanWatchdog.BeginScan("Manual/foreground");
            using (var scope = ScanWatchdog.Category("registry", CancellationToken.None))
            {
                Assert.Same(scope, ScanWatchdog.Current);
                Assert.Equal(3, scope.RunBounded(t => 3).GetAwaiter().GetResult());
            }
            Assert.Null(ScanWatchdog.Current);
            ScanWatchdog.Skip("cookies", "Chrome cookies", "in use");
            ScanWatchdog.Skip("cookies", "Edge cookies", "in use");
            ScanWatchdog.Unskip("cookies", "Edge cookies");
            Assert.Equal(CategoryOutcome.Completed, ScanWatchdog.OutcomeOf("registry", out IReadOnlyList<ScanSkip> skips));
            Assert.Empty(skips);
            ScanWatchdog.OutcomeOf("cookies", out skips);
            Assert.Equal(new[] { "Chrome cookies" }, skips.Select(s => s.Item).ToArray());

            var late = new List<string>();
            var release = new ManualResetEventSlim();
            CategoryScope cut;
            using (cut = ScanWatchdog.Category("junk", CancellationToken.None, new ScanLimit(TimeSpan.FromMilliseconds(50), TimeSpan.FromMilliseconds(150))))
            {
                var scope = cut;
                Assert.ThrowsAny<OperationCanceledException>(() => scope.RunBounded(t => { release.Wait(5000); return 1; }).GetAwaiter().GetResult());
                Assert.True(cut.HitHardLimit);
            }
            Assert.True(ScanWatchdog.WasAbandoned("junk"));
            Assert.True(ScanWatchdog.Wedged);   // the abandoned work still runs
            cut.Commit(() => late.Add("x"));
            Assert.Empty(late);
            Assert.Equal(CategoryOutcome.Unfinished, ScanWatchdog.OutcomeOf("junk"));
            release.Set();

            ScanWatchdog.Forget("junk");
            Assert.Equal(CategoryOutcome.Checked, ScanWatchdog.OutcomeOf("junk"));
            Assert.False(ScanWatchdog.WasAbandoned("junk"));
            ScanWatchdog.EndScan();
        }

        [Fact]
        public void ScanProgressWeighsStepsByLastDuration()
        {
            var csv = Path.Combine(TestData.NewFolder(), "steps.csv");
            File.WriteAllLines(csv, new[]
            {
                "2026-01-01T00:00:00Z,junk,30,120,1000",
                "2026-01-01T00:00:00Z,registry,10,5,1000",
                "bad line"
            });
            var p = ScanProgress.LoadLast(csv);
            Assert.Equal(30, p.Expected("junk"));
            Assert.Equal(0.5, p.JunkFraction(500));
            Assert.Equal(0.95, p.JunkFraction(5000));
            Assert.Null(new ScanProgress(null, 0).JunkFraction(10));

            var rows = new List<ScanProgress.Row>
            {
                new ScanProgress.Row { Key = "registry", State = "done" },
                new ScanProgress.Row { Key = "junk", State = "active", Fraction = p.JunkFraction(500) },
                new ScanProgress.Row { Key = "software", State = "pending", Weight = 0.5 }
            };
            // registry 10 done + junk 30 at half of 30 + software 0.5 x 10 pending
            Assert.Equal(100 * 25.0 / 45, p.Percent(rows), 6);
            rows[1] = new ScanProgress.Row { Key = "registry", State = "active", Elapsed = 60 };
            Assert.True(p.Percent(rows) < 100);
        }

        [Fact]
        public void ScanPlanSlotsLimitStepsAndLetNestedStepsThrough()
        {
            ScanPlan.Begin(ScanPlan.Default);
            Assert.False(ScanPlan.Default.RunTogether("junk", "registry"));
            Assert.True(new ScanPlan(2, 2, new[] { "junk", "registry" }).RunTogether("registry", "junk"));
            using (ScanPlan.Slot(CancellationToken.None))
            {
                using (ScanPlan.Slot(CancellationToken.None)) { }   // nested: no second wait
                Task other;
                using (ExecutionContext.SuppressFlow())   // another step, not one running inside this slot
                    other = Task.Run(() =>
                    {
                        using (var cts = new CancellationTokenSource(100))
                            Assert.ThrowsAny<OperationCanceledException>(() => ScanPlan.Slot(cts.Token));
                    });
                other.Wait();
            }
            using (ScanPlan.Slot(CancellationToken.None)) { }
        }

        // ---- subscription tab, removing this PC, usage ids

        [Fact]
        public void SubscriptionTabBlocksAndKeys()
        {
            Assert.Equal("subscription", SubscriptionTab.TabFor(null));
            Assert.Equal("subscription", SubscriptionTab.TabFor("Activate"));
            Assert.Equal("history", SubscriptionTab.TabFor("history"));
            Assert.Equal("options:subscription", SubscriptionTab.RedirectKey("activate"));
            Assert.Equal("account", SubscriptionTab.RedirectKey("account"));   // the Secure screen, not the licence

            Assert.Equal(SubscriptionTab.ProCodeBlock.ProKey, SubscriptionTab.ProBlockFor(false, true));
            Assert.Equal(SubscriptionTab.ProCodeBlock.Account, SubscriptionTab.ProBlockFor(true, true));
            Assert.Equal(SubscriptionTab.ProCodeBlock.OldCode, SubscriptionTab.ProBlockFor(true, false));
            Assert.True(SubscriptionTab.ShowLostPin(true, false));
            Assert.False(SubscriptionTab.ShowLostPin(true, true));
            Assert.Equal(SubscriptionTab.ActivationBlock.OldCode, SubscriptionTab.BlockFor(false, false));
            Assert.Equal("", SubscriptionTab.MaskPin(null));
            Assert.Equal(6, SubscriptionTab.MaskPin("123456").Length);
            Assert.DoesNotContain("1", SubscriptionTab.MaskPin("123456"));
            Assert.NotEqual(SubscriptionTab.OtherKey(true), SubscriptionTab.OtherKey(false));

            var url = SubscriptionTab.GetProUrl("https://shop.example/buy/", "PC1", "tok");
            Assert.Contains("computer=PC1", url);
            Assert.Contains("token=tok", url);
            Assert.Contains("section=lost-pin", SubscriptionTab.AccountUrl("https://shop.example/account/", "lost-pin"));

            Assert.Equal("app_options_2", UsageStats.ToId("App-Options 2"));
            Assert.Equal(40, UsageStats.ToId(new string('x', 60)).Length);
        }

        [Fact]
        public void ComputerListFromTheServerAnswer()
        {
            var answer = ServerComputerList.Parse("{\"result\":\"ok\",\"email\":\"a@b.example\",\"total\":3,\"computers\":["
                + "{\"name\":\"Desk\",\"mid\":\"ffff0000aaaa\",\"last_seen\":\"2026-03-01T10:00:00Z\",\"remove_id\":\"r1\"},"
                + "{\"name\":\"Laptop\",\"mid\":\"abcd1234abcd\",\"remove_id\":\"r2\"}]}", "ABCD1234ABCD");
            Assert.True(answer.Ok);
            Assert.Equal(3, answer.Total);
            Assert.Equal(new[] { "Laptop", "Desk" }, answer.Computers.Select(c => c.Name).ToArray());   // this PC first
            Assert.True(answer.Computers[0].IsThisPc);
            Assert.Equal("abcd1234", answer.Computers[0].MachineIdShort);
            Assert.Equal(new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc), answer.Computers[1].LastSeenUtc);
            string reason = null;
            Assert.Contains("3", ServerComputerList.ComputersLine(answer, ref reason));

            var later = ServerComputerList.Parse("{\"result\":\"try_later\"}", null);
            Assert.True(ServerComputerList.IsTryLater(later));
            Assert.Null(ServerComputerList.ComputersLine(later, ref reason));
            Assert.Contains("try_later", reason);
        }

        [Fact]
        public void RemovingThisPcChangesNothingUnlessTheServerReleasedIt()
        {
            var log = new List<string>();
            bool downgraded = false;
            Action down = () => downgraded = true;
            Assert.Equal(ThisPcRemoval.Outcome.Offline, ThisPcRemoval.Run(() => { throw new System.Net.WebException("unreachable"); }, down, () => true, log.Add));
            Assert.Equal(ThisPcRemoval.Outcome.Refused, ThisPcRemoval.Run(() => { throw new InvalidOperationException("NO"); }, down, () => true, log.Add));
            Assert.False(downgraded);
            Assert.Equal(ThisPcRemoval.Outcome.Error, ThisPcRemoval.Run(() => { }, down, () => true, log.Add));
            Assert.Equal(ThisPcRemoval.Outcome.Removed, ThisPcRemoval.Run(() => { }, down, () => false, log.Add));
            Assert.True(downgraded);
            Assert.Equal(4, log.Count);
        }

        [Fact]
        public void LastScanTextAgainstTheGivenClock()
        {
            var now = new DateTime(2026, 3, 10, 15, 0, 0);
            Assert.NotEqual(ScanRecord.Format(null, now), ScanRecord.Format(now.AddHours(-1), now));
            Assert.NotEqual(ScanRecord.Format(now.AddDays(-1), now), ScanRecord.Format(now.AddHours(-1), now));
            Assert.Equal(Services.Localization.Loc.Date(now.AddDays(-5)), ScanRecord.Format(now.AddDays(-5), now));
        }

        // ---- one scan at a time

        [Fact]
        public void TaskGuardKeepsOnlyTheLatestTicketCurrent()
        {
            var guard = new TaskGuard();
            var first = guard.Begin();
            var second = guard.Begin();
            Assert.False(guard.IsCurrent(first));
            Assert.True(first.Token.IsCancellationRequested);
            Assert.True(guard.IsCurrent(second));
            guard.Cancel();
            Assert.False(guard.IsCurrent(second));
        }
    }
}
