using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Services.Utils;
using Xunit;

namespace DraleRel.Tests
{
    // registry tests share the Mono registry store with the other registry tests, so they do not run alongside them
    [Collection("ProductRegistry")]
    public class UtilsTests
    {
        public UtilsTests() { TestData.Isolate(); }

        // ---- registry repair of uninstall leftovers

        [Fact]
        public void RegistryRepairDeletesLeftoverValueThenWholeKey()
        {
            var testKey = @"Software\DraleRelTests\" + Guid.NewGuid().ToString("N");
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(testKey + @"\App\Sub"))
                    k.SetValue("Left", "x");
                using (var k = Registry.CurrentUser.CreateSubKey(testKey + @"\App"))
                    k.SetValue("Keep", 1);
                var utils = new RegistryRepairUtils(null);

                utils.DeleteRegistryValue(@"HKEY_CURRENT_USER\" + testKey + @"\App\Sub", "Left");
                using (var k = utils.OpenSubKeyByString(@"HKCU\" + testKey + @"\App\Sub", false))
                    Assert.Null(k.GetValue("Left"));

                utils.DeleteRegistryKey(@"HKEY_CURRENT_USER\" + testKey + @"\App");
                Assert.Null(utils.OpenSubKeyByString(@"HKEY_CURRENT_USER\" + testKey + @"\App", false));
                // already gone: nothing to do, nothing thrown
                utils.DeleteRegistryKey(@"HKEY_CURRENT_USER\" + testKey + @"\App");
                utils.DeleteRegistryValue(@"HKEY_CURRENT_USER\" + testKey + @"\App", "Keep");
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(testKey, false); }
        }

        [Fact]
        public void RegistryRepairRefusesUnknownHiveAndWholeHive()
        {
            var utils = new RegistryRepairUtils(null);
            Assert.Throws<ArgumentException>(() => utils.DeleteRegistryKey(@"HKEY_NOWHERE\Software\X"));
            Assert.Equal(RegistryHive.LocalMachine, RegistryRepairUtils.HiveOf("hklm"));
            utils.DeleteRegistryKey("HKEY_CURRENT_USER");
            using (var k = utils.OpenSubKeyByString(@"HKEY_CURRENT_USER\Software", false))
                Assert.NotNull(k);
        }

        // ---- file helpers

        [Fact]
        public void FileSizeCountsFolderContentAndMissingGivesMinusOne()
        {
            var dir = TestData.NewFolder();
            File.WriteAllBytes(Path.Combine(dir, "a.bin"), new byte[10]);
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllBytes(Path.Combine(dir, "sub", "b.bin"), new byte[5]);

            Assert.Equal(10, FileUtils.GetFileSize(Path.Combine(dir, "a.bin")));
            Assert.Equal(15, FileUtils.GetFileSize(dir));
            Assert.Equal(-1, FileUtils.GetFileSize(Path.Combine(dir, "missing")));
        }

        [Fact]
        public void LogsFolderFollowsOverrideAndIsCreated()
        {
            var old = FileUtils.LogsFolderOverride;
            try
            {
                var target = Path.Combine(TestData.NewFolder(), "logs");
                FileUtils.LogsFolderOverride = target;
                Assert.Equal(target, FileUtils.GetLogsFolder());
                Assert.True(Directory.Exists(target));
            }
            finally { FileUtils.LogsFolderOverride = old; }
        }

        [Fact]
        public void RestartRemovalDeletesFreeFilesAndCountsOnlyLockedOnes()
        {
            var dir = TestData.NewFolder();
            var free = Path.Combine(dir, "free.tmp");
            File.WriteAllText(free, "x");
            var locked = RebootRemovalUtils.ScheduleForRemovalAtRestart(
                new List<string> { free, Path.Combine(dir, "gone.tmp"), null }, null);
            Assert.Empty(locked);
            Assert.False(File.Exists(free));
        }

        // ---- folder walk with a time budget

        [Fact]
        public void FileWalkListsFilesAndMarksTimeoutUnderRuleCategory()
        {
            var dir = TestData.NewFolder();
            File.WriteAllText(Path.Combine(dir, "a.log"), "");
            Directory.CreateDirectory(Path.Combine(dir, "d"));
            File.WriteAllText(Path.Combine(dir, "d", "b.log"), "");
            File.WriteAllText(Path.Combine(dir, "d", "c.txt"), "");
            var old = FileWalk.RuleCategory;
            try
            {
                FileWalk.ResetTimeouts();
                FileWalk.RuleCategory = "Test Walk";
                var found = FileWalk.Files(dir, "*.log", true, TimeSpan.FromMinutes(1)).Select(Path.GetFileName).OrderBy(x => x).ToList();
                Assert.Equal(new[] { "a.log", "b.log" }, found);
                Assert.False(FileWalk.IsTimedOut("Test Walk"));

                Assert.Empty(FileWalk.Files(dir, "*", true, TimeSpan.FromTicks(-1)));
                Assert.True(FileWalk.IsTimedOut("Test Walk"));
                Assert.Equal(new[] { dir }, FileWalk.TimedOutFolders("Test Walk"));
                Assert.False(FileWalk.IsTimedOut("Junk Files"));

                FileWalk.ResetTimeouts();
                Assert.False(FileWalk.IsTimedOut("Test Walk"));
            }
            finally { FileWalk.RuleCategory = old; FileWalk.SetCurrent(null); }
        }

        // ---- path rules

        [Fact]
        public void PathProbeSkipsSharesOnlyWhenNetworkIsOff()
        {
            var old = PathProbe.NoNetwork;
            try
            {
                PathProbe.NoNetwork = false;
                Assert.False(PathProbe.Skip(@"\\server\share\x.txt"));
                PathProbe.NoNetwork = true;
                Assert.True(PathProbe.Skip(@"\\server\share\x.txt"));
                Assert.True(PathProbe.Skip(@"\\?\UNC\server\share"));
                Assert.False(PathProbe.Skip(@"\\?\C:\Windows"));
                Assert.False(PathProbe.Skip(TestData.Root));
                Assert.False(PathProbe.Exists(@"\\server\share\x.txt"));
                Assert.True(PathProbe.Exists(TestData.Root));
            }
            finally { PathProbe.NoNetwork = old; }
        }

        // ---- elevation at start

        [Fact]
        public void ElevatedStartDecidesByElevationTaskAndSetting()
        {
            var args = new string[0];
            Assert.Equal(ElevatedStart.Action.Continue, ElevatedStart.Decide(true, true, false, args));
            Assert.Equal(ElevatedStart.Action.Continue, ElevatedStart.Decide(false, true, true, args));
            Assert.Equal(ElevatedStart.Action.LaunchAdminTask, ElevatedStart.Decide(false, true, false, args));
            Assert.Equal(ElevatedStart.Action.Warn, ElevatedStart.Decide(false, false, false, args));
        }

        // ---- "Pro has ended" rules

        [Fact]
        public void ProEndedNoticeIsDueOnceAfterProGoesAndRoundTrips()
        {
            var s = new ProEndedState();
            var now = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
            ProEnded.Observe(s, true, true, false, null, new DateTime(2026, 2, 28), now);
            Assert.False(ProEnded.ShouldShowDialog(s, true));

            ProEnded.Observe(s, false, true, false, null, new DateTime(2026, 2, 28), now);
            s = ProEnded.Deserialize(ProEnded.Serialize(s));
            Assert.Equal(ProEndedReason.Ended, s.Reason);
            Assert.Equal(new DateTime(2026, 2, 28), ProEnded.ParseDate(s.EndedDate));
            Assert.True(ProEnded.ShouldShowDialog(s, false));
            Assert.Equal(LicenseBannerKind.Ended, ProEnded.HomeBanner(s, false));

            ProEnded.MarkDialogShown(s);
            ProEnded.Observe(s, false, true, false, null, null, now.AddDays(1));
            Assert.False(ProEnded.ShouldShowDialog(s, false));
            Assert.Equal(now.Ticks, s.EndedSeenUtcTicks);
            ProEnded.CloseBanner(s, LicenseBannerKind.Ended);
            Assert.Equal(LicenseBannerKind.None, ProEnded.HomeBanner(s, false));
        }

        [Fact]
        public void ProEndedReasonComesFromServerAnswerThenCodeAndSeats()
        {
            var now = DateTime.UtcNow;
            Func<bool, bool, LicenseAnswer, ProEndedReason> reason = (hasCode, seatsFull, answer) =>
            {
                var s = new ProEndedState { WasPro = true };
                ProEnded.Observe(s, false, hasCode, seatsFull, answer, null, now);
                return s.Reason;
            };
            Assert.Equal(ProEndedReason.Refunded, reason(true, false, new LicenseAnswer { Kind = LicenseAnswerKind.Refunded }));
            Assert.Equal(ProEndedReason.Removed, reason(false, false, null));
            Assert.Equal(ProEndedReason.Removed, reason(true, true, null));
            Assert.Equal(ProEndedReason.Unknown, reason(true, false, new LicenseAnswer { Kind = LicenseAnswerKind.Active }));

            var never = new ProEndedState();
            ProEnded.Observe(never, false, false, false, null, null, now);
            Assert.False(ProEnded.ShouldShowDialog(never, false));
        }

        [Fact]
        public void ProEndedPastDueBannerWhileProAndButtons()
        {
            var s = new ProEndedState();
            ProEnded.Observe(s, true, true, false, new LicenseAnswer { Kind = LicenseAnswerKind.PastDue, Provider = BillingProvider.PayPal, RetryDate = "2026-04-02" }, null, DateTime.UtcNow);
            Assert.Equal(LicenseBannerKind.PastDue, ProEnded.HomeBanner(s, true));
            Assert.Equal(BillingProvider.PayPal, s.Provider);
            Assert.Equal(new DateTime(2026, 4, 2), ProEnded.ParseDate(s.RetryDate));
            Assert.Null(ProEnded.ParseDate("not a date"));

            Assert.Equal(ProEndedAction.UpdateCard, ProEnded.PrimaryAction(ProEndedReason.PaymentFailed));
            Assert.Equal(ProEndedAction.ActivateAgain, ProEnded.PrimaryAction(ProEndedReason.Removed));
            Assert.Equal(ProEndedAction.ContactSupport, ProEnded.SecondaryAction(ProEndedReason.Removed));
            Assert.Equal(ProEndedAction.Renew, ProEnded.PrimaryAction(ProEndedReason.Unknown));
            var card = ProEnded.ButtonUrl(ProEndedAction.UpdateCard, BillingProvider.PayPal, true, "A B");
            Assert.Contains("provider=paypal", card);
            Assert.Contains("auth=1", card);
            Assert.EndsWith("code=A%20B", card);
            Assert.Null(ProEnded.ButtonUrl(ProEndedAction.NotNow, BillingProvider.None, false, null));
            Assert.False(ProEnded.MayInterruptNow(false, false, true, false));
            Assert.True(ProEnded.MayInterruptNow(false, false, false, false));
        }

        // ---- activity history

        [Fact]
        public void HistoryGathersCleanLinesUnderTheirCleanAndTotalsByMonth()
        {
            var oldPath = ActivityLog.FilePath;
            try
            {
                ActivityLog.FilePath = Path.Combine(TestData.NewFolder(), "activity.log");
                var lastYear = DateTime.UtcNow.AddYears(-1);
                ActivityLog.Append(new ActivityLog.Entry { WhenUtc = lastYear, Kind = "blocked", Count = 2, Items = new List<string> { "bad.exe" } });
                ActivityLog.Add("scan", 1, 0, "Manual");
                // a clean logs its totals first, then its own entry, then one line per category
                ActivityLog.Add("spyware-removed", 1, 0L, new List<Services.Reputation.DetectionRef> { new Services.Reputation.DetectionRef { Name = "Stealer", Path = @"C:\x\steal.exe" } });
                ActivityLog.Add("cleaned", 1, 3L * 1024 * 1024);
                ActivityLog.Add("clean-run", 1, 0, "run-7");
                ActivityLog.Add("cat:Junk Files", 12, 3L * 1024 * 1024);
                ActivityLog.Add("cat:Tracking Cookies", 0);
                File.AppendAllText(ActivityLog.FilePath, "not json" + Environment.NewLine);

                var data = HistoryBuilder.Build(HistoryBuilder.ReadAll(null));
                Assert.Equal(new[] { "clean", "scan", "protection" }, data.Events.Select(e => e.Kind).ToArray());
                var clean = data.Events[0];
                Assert.Equal("run-7", clean.RunId);
                Assert.Equal("3 MB", clean.Size);
                Assert.Equal(new[] { "Junk Files" }, clean.Categories.Select(c => c.Label).ToArray());
                Assert.Equal("Stealer", clean.Detections.Single().Name);
                Assert.True(HistoryBuilder.Expands(clean));
                Assert.False(HistoryBuilder.Expands(data.Events[1]));

                var now = DateTime.Now;
                Assert.Equal(new long[] { 1, 3L * 1024 * 1024, 0, 0 }, HistoryBuilder.Tiles(data.Counts, now, false));
                Assert.Equal(2, HistoryBuilder.Tiles(data.Counts, now, true)[2]);
                var totals = HistoryBuilder.Totals(data.Counts, now);
                var blocked = totals.Single(t => t.Label == "Programs blocked");
                Assert.Equal(0, blocked.Month);
                Assert.Equal(2, blocked.AllTime);
                Assert.True(totals.Single(t => t.Label == "Junk cleaned").IsBytes);
                Assert.DoesNotContain(totals, t => t.Label == "Tracking Cookies");

                Assert.Single(HistoryBuilder.Filter(data.Events, "JUNK", "all"));
                Assert.Single(HistoryBuilder.Filter(data.Events, "bad.exe", "protection"));
                Assert.Empty(HistoryBuilder.Filter(data.Events, "bad.exe", "scan"));
                Assert.Contains("3 MB cleaned", ActivityLog.MonthLine());
            }
            finally { ActivityLog.FilePath = oldPath; }
        }

        [Fact]
        public void ReviewIsAskedAfterThreeCleansOverAWeekAndOnlyOnce()
        {
            var oldPath = ActivityLog.FilePath;
            var oldKey = ActivityLog.FlagsKey;
            var testKey = @"Software\DraleRelTests\" + Guid.NewGuid().ToString("N");
            try
            {
                ActivityLog.FilePath = Path.Combine(TestData.NewFolder(), "activity.log");
                ActivityLog.FlagsKey = testKey;
                ActivityLog.Append(new ActivityLog.Entry { WhenUtc = DateTime.UtcNow.AddDays(-8), Kind = "clean-run", Count = 1 });
                ActivityLog.Add("clean-run", 1);
                Assert.False(ActivityLog.ShouldAskForReview());
                ActivityLog.Add("clean-run", 1);
                Assert.True(ActivityLog.ShouldAskForReview());
                ActivityLog.MarkReviewDone();
                Assert.False(ActivityLog.ShouldAskForReview());

                Assert.False(ActivityLog.CarlsNoteDone());
                ActivityLog.MarkCarlsNoteDone();
                Assert.True(ActivityLog.CarlsNoteDone());
            }
            finally
            {
                ActivityLog.FilePath = oldPath;
                ActivityLog.FlagsKey = oldKey;
                Registry.CurrentUser.DeleteSubKeyTree(testKey, false);
            }
        }

        // ---- held-back background work

        [Fact]
        public void HeldBackWorkStartsInBackgroundModeAndStopsBeingSupervised()
        {
            // Under Mono the Windows checks are missing; a failing check lets the work start.
            var ran = new System.Threading.ManualResetEventSlim();
            bool timedOut = false;
            BackgroundWork.RunWhenAllowed(() => ran.Set(), () => timedOut = true, TimeSpan.FromHours(1), null, true);
            Assert.True(ran.Wait(TimeSpan.FromSeconds(10)));
            Assert.False(timedOut);
            Assert.True(BackgroundWork.IsSupervising);
            Assert.True(BackgroundWork.LeaveForAutomaticClean(true));
            Assert.False(BackgroundWork.LeaveForAutomaticClean(true));
            BackgroundWork.StopSupervising();
            Assert.False(BackgroundWork.IsSupervising);
        }

        // ---- checkouts opened in popups, watched by the service

        class FakeLookup : ActivationLookup
        {
            public string PaidToken;
            public int Asked;
            protected override string Ask(string form)
            {
                Asked++;
                return PaidToken != null && form.Contains("token=" + PaidToken) ? "OK|PAID-CODE-1" : "not_paid";
            }
        }

        [Fact]
        public void CheckoutHandedOverByPopupIsRecordedPaidAndWakesTheApp()
        {
            var oldQueue = CheckoutHandoff.QueueFile;
            var oldPaid = CheckoutWatcher.PaidFile;
            try
            {
                var dir = TestData.NewFolder();
                CheckoutHandoff.QueueFile = Path.Combine(dir, "checkouts.json");
                CheckoutWatcher.PaidFile = Path.Combine(dir, "checkout-paid.json");
                var url = CheckoutHandoff.Prepare(Services.Definitions.Constants.BUY_NOW_LINK + "?a=1", "offer_popup");
                var token = url.Substring(url.IndexOf("checkout=") + "checkout=".Length);
                Assert.Equal(32, token.Length);

                var lookup = new FakeLookup();
                int woken = 0;
                var watcher = new CheckoutWatcher { Lookup = lookup, MachineId = () => "mid", WakeApp = () => woken++ };
                watcher.Add("uninstall_offer", "other-token");
                watcher.Tick();
                Assert.Equal(2, watcher.Count);
                Assert.Null(CheckoutWatcher.ReadPaid());
                Assert.Empty(CheckoutHandoff.TakeQueued());

                lookup.PaidToken = token;
                watcher.Tick();
                var paid = CheckoutWatcher.ReadPaid();
                Assert.Equal("PAID-CODE-1", paid.Code);
                Assert.Equal("offer_popup", paid.Source);
                Assert.Equal(1, woken);
                Assert.Equal(1, watcher.Count);
            }
            finally
            {
                CheckoutHandoff.QueueFile = oldQueue;
                CheckoutWatcher.PaidFile = oldPaid;
            }
        }

        [Fact]
        public void LookupAnswersAndTypedInputChecks()
        {
            Assert.Equal("ABC-123", ActivationLookup.Parse("OK|ABC-123\n").Code);
            var wrong = ActivationLookup.Parse("WRONG_PIN");
            Assert.False(wrong.HasCode);
            Assert.Equal("wrong_pin", wrong.Result);
            Assert.Equal("offline", ActivationLookup.Parse(null).Result);
            Assert.False(ActivationLookup.Parse("ok|").HasCode);

            Assert.True(ActivationLookup.EmailOk(" ann@example.org "));
            Assert.False(ActivationLookup.LooksLikeEmail("ann@example"));
            Assert.False(ActivationLookup.EmailOk(new string('a', 250) + "@example.org"));
            Assert.True(ActivationLookup.PinOk("0421"));
            Assert.False(ActivationLookup.PinOk("42a1"));
            Assert.NotEqual(ActivationLookup.NewCheckoutToken(), ActivationLookup.NewCheckoutToken());
        }

        [Fact]
        public void AppLinksTagOnlyTheProductsOwnSites()
        {
            var own = AppLink.Build(Services.Definitions.Constants.PRICING_LINK + "#plans", "options", null);
            Assert.Equal(Services.Definitions.Constants.PRICING_LINK + "?src=options#plans", own);
            Assert.Equal("https://elsewhere.example/x", AppLink.Build("https://elsewhere.example/x", "options", null));
            Assert.Equal(Services.Definitions.Constants.PRICING_LINK + "?src=a", AppLink.Build(Services.Definitions.Constants.PRICING_LINK + "?src=a", "options", null));
        }

        // ---- sale offers

        [Fact]
        public void TodaysOfferIsDueUntilShownAndCountsDownToTheEndOfItsLastDay()
        {
            var oldFile = OfferEngine.OffersFile;
            var oldKey = OfferEngine.ShownKey;
            var testKey = @"Software\DraleRelTests\" + Guid.NewGuid().ToString("N");
            try
            {
                OfferEngine.OffersFile = Path.Combine(TestData.NewFolder(), "offers.json");
                OfferEngine.ShownKey = testKey;
                AppCounting.IdKey = testKey;
                var today = DateTime.Now.Date;
                File.WriteAllText(OfferEngine.OffersFile, "[" +
                    "{\"Id\":\"old\",\"Percent\":30,\"StartDate\":\"2020-01-01\",\"EndDate\":\"2020-01-31\"}," +
                    "{\"Id\":\"spring\",\"Percent\":40,\"FirstYearPrice\":\"$19.99\",\"RenewalPrice\":\"$39.99\",\"StartDate\":\"" + today.AddDays(-1).ToString("yyyy-MM-dd") +
                    "\",\"EndDate\":\"" + today.AddDays(2).ToString("yyyy-MM-dd") + "\",\"Url\":\"https://shop.example/buy\"}]");

                var offer = OfferEngine.Current(DateTime.Now);
                Assert.Equal("spring", offer.Id);
                Assert.True(OfferEngine.HasUnshownOfferToday());
                OfferEngine.MarkShown(offer, "install-1");
                Assert.False(OfferEngine.HasUnshownOfferToday());

                var texts = OfferEngine.PopupTexts(offer);
                Assert.Equal("40% off", texts.Percent);
                Assert.Equal("then $39.99 a year", texts.Renewal);
                Assert.StartsWith("https://shop.example/buy?offer=spring&utm_source=app&utm_medium=popup", OfferEngine.CheckoutLink(offer, "install-1"));
                Assert.True(OfferEngine.IsOfferPopupType("OfferCard"));

                var end = OfferEngine.CountdownEndUtc(offer, TimeZoneInfo.Utc);
                Assert.Equal(DateTime.SpecifyKind(today.AddDays(3), DateTimeKind.Utc), end);
                var c = OfferEngine.Countdown(end, end.AddDays(-1).AddHours(-2).AddMinutes(-3).AddSeconds(-4));
                Assert.Equal(new[] { 1, 2, 3, 4 }, new[] { c.Days, c.Hours, c.Minutes, c.Seconds });
                Assert.False(c.Over);
                Assert.True(OfferEngine.Countdown(end, end).Over);
            }
            finally
            {
                OfferEngine.OffersFile = oldFile;
                OfferEngine.ShownKey = oldKey;
                AppCounting.IdKey = Services.Definitions.Constants.REGISTRY_MAIN_KEY;
                Registry.CurrentUser.DeleteSubKeyTree(testKey, false);
            }
        }

        // ---- removing leftovers and junk from disk

        [Fact]
        public void LeftoverFolderIsShreddedWholeAndWrittenToCleanHistory()
        {
            var dir = TestData.NewFolder();
            var app = Path.Combine(dir, "OldApp");
            Directory.CreateDirectory(Path.Combine(app, "data", "deep"));
            File.WriteAllText(Path.Combine(app, "app.exe"), "x");
            File.WriteAllText(Path.Combine(app, "data", "deep", "a.db"), "y");
            var history = new Services.Reporsitories.CleanHistroyRepository(null) { ScanId = "leftovers-" + Guid.NewGuid() };

            new FileErrorRepairUtils(null, null, history).genericDeleteFile(new Services.Models.FileErrorItem
            {
                Issue = "Application Files", FolderName = app, FileName = "", IncludeSubFolders = true, ShouldFix = true
            }, false, Services.ShredType.Bleach);

            Assert.False(Directory.Exists(app));
            Assert.Contains(history.GetCleanHistory(), h => h.ScanId == history.ScanId && h.Name == app && h.Category == "Application Files");
        }

        [Fact]
        public void PatternItemRemovesOnlyMatchingFilesAndKeepsTheFolder()
        {
            var dir = TestData.NewFolder();
            File.WriteAllText(Path.Combine(dir, "a.tmp"), "1");
            File.WriteAllText(Path.Combine(dir, "keep.txt"), "2");
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "sub", "b.tmp"), "3");
            var item = new Services.Models.FileErrorItem { FolderName = dir, FileName = "*.tmp", IncludeSubFolders = false };

            new FileErrorRepairUtils(null, null, null).genericDeleteFile(item, false, Services.ShredType.SimpleDeletion);

            Assert.False(File.Exists(Path.Combine(dir, "a.tmp")));
            Assert.True(File.Exists(Path.Combine(dir, "keep.txt")));
            Assert.True(File.Exists(Path.Combine(dir, "sub", "b.tmp")));
            Assert.Empty(item.LockedFiles);

            // a full path in FileName names the file itself
            var single = new Services.Models.FileErrorItem { FileName = Path.Combine(dir, "keep.txt") };
            new FileErrorRepairUtils(null, null, null).genericDeleteFile(single, false, Services.ShredType.Overwrite3);
            Assert.False(File.Exists(Path.Combine(dir, "keep.txt")));
        }

        // ---- bundled app tools still listed as installed

        [Fact]
        public void StraySweepFindsAppToolsAndTellsInstalledFromStrayEntries()
        {
            var testKey = @"Software\DraleRelTests\" + Guid.NewGuid().ToString("N");
            var dir = TestData.NewFolder();
            try
            {
                Action<string, string, string, int> entry = (id, name, location, system) =>
                {
                    using (var k = Registry.CurrentUser.CreateSubKey(testKey + @"\" + id))
                    {
                        k.SetValue("DisplayName", name);
                        if (location != null) k.SetValue("InstallLocation", location);
                        if (system != 0) k.SetValue("SystemComponent", system, RegistryValueKind.DWord);
                    }
                };
                entry("a", "Super PC Optimizer 3", dir, 0);
                entry("b", "Best Toolbar", Path.Combine(dir, "gone"), 0);
                entry("c", "Text Editor", dir, 0);
                entry("d", "Hidden Booster", dir, 1);
                var sweep = new LegacyAppSweep();
                sweep.Lists.Clear();
                sweep.Lists.Add(Tuple.Create(RegistryHive.CurrentUser, RegistryView.Default, testKey));

                var found = sweep.FindStray(Services.Filters.ProgramSoftwareFilter.GetAppToolsKeyWords()).OrderBy(s => s.Name).ToList();
                Assert.Equal(new[] { "Best Toolbar", "Super PC Optimizer 3" }, found.Select(s => s.Name).ToArray());
                Assert.False(found[0].IsInstalled);
                Assert.True(found[1].IsInstalled);
                Assert.Equal(1, found.Count(s => s.IsInstalled));
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(testKey, false); }
        }

        [Fact]
        public void UpgradeDownloadProgressAndRetryWaits()
        {
            Assert.Equal(100, ProUpgradeText.Clamp(140));
            Assert.Equal(0, ProUpgradeText.Clamp(double.NaN));
            Assert.Equal("Downloading... 42%", ProUpgradeText.Downloading(42.7));
            Assert.Equal(TimeSpan.FromMinutes(1), ProUpgradeText.RetryDelay(1));
            Assert.Equal(TimeSpan.FromMinutes(15), ProUpgradeText.RetryDelay(4));
            Assert.Equal(TimeSpan.FromMinutes(30), ProUpgradeText.RetryDelay(12));
        }

        [Fact]
        public void PopupLifeIsLoggedWithItsTypeAndReasons()
        {
            var old = FileUtils.LogsFolderOverride;
            try
            {
                FileUtils.LogsFolderOverride = TestData.NewFolder();
                PopupTracker.Start(" OfferCard ");
                PopupTracker.Displayed();
                PopupTracker.Clicked();
                PopupTracker.Closed();
                PopupTracker.Suppressed("a popup was already shown today");
                PopupTracker.Error(new InvalidOperationException("no browser"), "offer button");

                Assert.Equal("OfferCard", PopupTracker.CurrentPopupType);
                var lines = File.ReadAllLines(PopupTracker.LogFile);
                Assert.Equal(6, lines.Length);
                Assert.All(lines, l => Assert.Contains(" OfferCard ", l));
                Assert.Contains("closed: after 0 s", lines[3]);
                Assert.EndsWith("held back: a popup was already shown today", lines[4]);
                Assert.EndsWith("error: offer button: InvalidOperationException no browser", lines[5]);
            }
            finally { FileUtils.LogsFolderOverride = old; }
        }
    }
}
