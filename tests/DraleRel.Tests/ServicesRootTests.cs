using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Services;
using System.Data.SQLite;
using Microsoft.Win32;
using Services.Cleaning;
using Services.Definitions;
using Services.Rescue;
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

        static string Junk(string dir, string name, int bytes, int ageHours = 0)
        {
            Directory.CreateDirectory(dir);
            var f = Path.Combine(dir, name);
            File.WriteAllBytes(f, new byte[bytes]);
            File.SetLastWriteTimeUtc(f, DateTime.UtcNow.AddHours(-ageHours));
            return f;
        }

        static CleanEnv Env(string root, Func<string, bool> running, CancellationToken token = default(CancellationToken))
        {
            var folders = new Dictionary<string, string> { { "TEMP", Path.Combine(root, "temp") }, { "LOCALAPPDATA", Path.Combine(root, "local") }, { "APPDATA", Path.Combine(root, "roaming") } };
            return new CleanEnv(token, TimeSpan.FromMinutes(1), n => folders.TryGetValue(n, out var f) ? f : null, running);
        }

        [Fact]
        public void CleanEngineFindsAndRemovesJunkAndKeepsUndoableFilesAside()
        {
            var root = TestData.NewFolder();
            var oldTemp = Junk(Path.Combine(root, "temp", "setup"), "old.tmp", 100, 48);
            var newTemp = Junk(Path.Combine(root, "temp"), "new.tmp", 50);
            var dump = Junk(Path.Combine(root, "local", "CrashDumps"), "app.dmp", 300);
            var notDump = Junk(Path.Combine(root, "local", "CrashDumps"), "readme.txt", 7);
            var cacheDir = Path.Combine(root, "local", "Google", "Chrome", "User Data", "Profile 1", "Cache", "Cache_Data");
            Junk(cacheDir, "f_000001", 1000);
            Junk(cacheDir, "f_000002", 24);

            var found = CleanEngine.Scan(CleanItems.All, i => true, Env(root, p => false));
            var byId = found.ToDictionary(t => t.Item.Id);
            Assert.Equal(new[] { "chrome.cache", "win.crashdumps", "win.usertemp" }, byId.Keys.OrderBy(k => k).ToArray());
            Assert.Equal(1, byId["win.usertemp"].Count);
            Assert.Equal(100, byId["win.usertemp"].Bytes);
            Assert.Equal(300, byId["win.crashdumps"].Bytes);
            Assert.Equal(2, byId["chrome.cache"].Count);
            Assert.Equal(TargetKind.Folder, byId["chrome.cache"].Kind);

            // Chrome is open at clean time: its cache is left alone and named.
            var tx = new RescueTransaction(Path.Combine(root, "rescue"), "Scan & clean", "3 items");
            var report = CleanEngine.Clean(found, Env(root, p => p == "chrome"), tx, i => "cannot undo " + i.NameKey);
            Assert.Equal(2, report.Removed);
            Assert.Equal(400, report.Bytes);
            Assert.Equal(new[] { "Google Chrome" }, report.SkippedRunning.ToArray());
            Assert.True(report.Targets.Single(r => r.Target.Item.Id == "chrome.cache").SkippedRunning);
            Assert.False(File.Exists(oldTemp));
            Assert.False(File.Exists(dump));
            Assert.False(Directory.Exists(Path.Combine(root, "temp", "setup")));
            Assert.True(File.Exists(newTemp) && File.Exists(notDump) && Directory.GetFiles(cacheDir).Length == 2);
            Assert.Equal(new[] { oldTemp, dump }.OrderBy(x => x), tx.Entry.Steps.Select(s => s.Path).OrderBy(x => x));
            Assert.All(tx.Entry.Steps, s => Assert.True(File.Exists(s.SavedAs)));
        }

        [Fact]
        public void CleanEngineSkipsUntickedTargetsNotesWhatCannotBeUndoneAndStopsWhenCancelled()
        {
            var root = TestData.NewFolder();
            var thumbs = Junk(Path.Combine(root, "local", "Microsoft", "Windows", "Explorer"), "thumbcache_96.db", 10);
            var temp = Junk(Path.Combine(root, "temp"), "x.tmp", 10, 30);
            var found = CleanEngine.Scan(CleanItems.All, i => i.Id != "win.crashdumps", Env(root, p => false));
            found.Single(t => t.Item.Id == "win.usertemp").Checked = false;

            var tx = new RescueTransaction(Path.Combine(root, "rescue"), "Scan & clean", "t");
            var report = CleanEngine.Clean(found, Env(root, p => false), tx, i => "cannot undo " + i.NameKey);
            Assert.Equal(1, report.Removed);
            Assert.True(File.Exists(temp));
            Assert.False(File.Exists(thumbs));
            var note = tx.Entry.Steps.Single();
            Assert.Equal("note", note.Kind);
            Assert.Equal("cannot undo Clean.Item.Thumbnails", note.Text);

            tx.Discard();
            Assert.False(Directory.Exists(Path.Combine(root, "rescue", tx.Entry.Id)));
            // Items switched off are not looked at, and a cancelled run finds nothing.
            Assert.Empty(CleanEngine.Scan(CleanItems.All, i => false, Env(root, p => false)));
            Assert.Empty(CleanEngine.Scan(CleanItems.All, i => true, Env(root, p => false, new CancellationToken(true))));
        }

        [Fact]
        public void ScanRunsAreStoredNewestFirstAndReadBack()
        {
            var file = Path.Combine(TestData.NewFolder(), "runs", "scanruns.json");
            var store = new ScanRunStore(file);
            Assert.Empty(store.Load());

            var tally = new CleanTally();
            tally.Removed("junk", "Temporary files", 12, 4096, @"C:\Temp");
            tally.Skipped("cookies", "Chrome cookies", 3, CleanSkipReason.BrowserRunning, "Chrome");
            for (int i = 0; i < ScanRunStore.Keep + 2; i++)
                store.Add(new ScanRun { Id = "run" + i, WhenUtc = new DateTime(2026, 1, 1).AddHours(i), Removed = tally.RemovedLines, NotRemoved = tally.SkippedLines });

            var runs = new ScanRunStore(file).Load();
            Assert.Equal(ScanRunStore.Keep, runs.Count);
            Assert.Equal("run" + (ScanRunStore.Keep + 1), runs[0].Id);
            var line = runs[0].Removed.Single();
            Assert.Equal(new object[] { "junk", "Temporary files", 12L, 4096L, @"C:\Temp" }, new object[] { line.Key, line.Name, line.Count, line.Bytes, line.Where });
            Assert.Equal(CleanSkipReason.BrowserRunning, runs[0].NotRemoved.Single().Reason);
            Assert.Equal("Chrome", runs[0].NotRemoved.Single().Note);
        }

        [Fact]
        public void TallyCountsPerCategoryAndNamesBrowsers()
        {
            var t = new CleanTally();
            Assert.True(t.Nothing);
            t.Skipped("junk", "Logs", 4, CleanSkipReason.InUse);
            Assert.True(t.Nothing);
            t.Removed("spyware", "Adware.A", 1);
            t.Removed("junk", "Temp", 10, 1000);
            t.Removed("spyware", "Adware.B", 2);
            t.Removed("junk", "Cache", 5, 500);
            Assert.False(t.Nothing);
            Assert.Equal(new[] { "spyware", "junk" }, t.Cats().ToArray());
            Assert.Equal(15, t.Count("junk"));
            Assert.Equal(0, t.Count("registry"));
            Assert.Equal(1500, t.Bytes(null));
            Assert.Equal(0, t.Bytes("spyware"));
            Assert.Equal(new[] { "Adware.A", "Adware.B" }, t.Names("spyware").ToArray());

            Assert.Equal("Chrome", CleanTally.BrowserOf("Google Chrome Cookies"));
            Assert.Equal("Firefox", CleanTally.BrowserOf("firefox cache"));
            Assert.Equal("Editor temp files", CleanTally.BrowserOf("Editor temp files"));

            // A found item left unticked is recorded by its issue and file as off in settings.
            t.RecordNotSelected("junk", new Services.Models.FileErrorItem { Issue = "Editor temp files", Category = "Editor", FileName = @"C:\\x\\a.tmp" });
            var skip = t.SkippedLines.Last();
            Assert.Equal(new object[] { "Editor temp files", CleanSkipReason.OffInSettings, @"C:\\x\\a.tmp" }, new object[] { skip.Name, skip.Reason, skip.Where });
        }

        static string CookieDb(string dir)
        {
            var db = Path.Combine(dir, "Cookies");
            using (var c = new SQLiteConnection("Data Source=" + db + ";Version=3;"))
            {
                c.Open();
                using (var cmd = new SQLiteCommand("CREATE TABLE cookies (host_key TEXT); INSERT INTO cookies VALUES ('.tracker.example');", c)) cmd.ExecuteNonQuery();
            }
            return db;
        }

        static long Rows(SQLiteConnection c)
        {
            using (c) using (var cmd = new SQLiteCommand("SELECT count(*) FROM cookies;", c)) return (long)cmd.ExecuteScalar();
        }

        [Fact]
        public void BrowserDatabaseHeldLockedIsReadFromAScanCopyAndTheHolderIsRecorded()
        {
            var dir = TestData.NewFolder();
            SQLiteUtils.ScanCopyFolder = Path.Combine(dir, "copies");
            var db = CookieDb(dir);
            var item = "Testbrowser cookies " + Guid.NewGuid();

            Assert.Equal(1, Rows(SQLiteUtils.OpenForScan(db, item, "testbrowser")));
            Assert.False(SQLiteUtils.InUseBy.ContainsKey(item));

            using (var holder = new SQLiteConnection("Data Source=" + db + ";Version=3;"))
            {
                holder.Open();
                using (var cmd = new SQLiteCommand("BEGIN EXCLUSIVE; INSERT INTO cookies VALUES ('.ads.example');", holder)) cmd.ExecuteNonQuery();
                SQLiteUtils.Unattended = () => true;
                try { Assert.Equal(1, Rows(SQLiteUtils.OpenForScan(db, item, "testbrowser"))); }
                finally { SQLiteUtils.Unattended = () => false; }
            }
            Assert.Equal("testbrowser", SQLiteUtils.InUseBy[item]);
            Assert.True(SQLiteUtils.OpenUnattended.ContainsKey(item));
            Assert.NotEmpty(Directory.GetFiles(SQLiteUtils.ScanCopyFolder));

            SQLiteUtils.ClearScanCopies();
            Assert.Empty(Directory.GetFiles(SQLiteUtils.ScanCopyFolder));
            Assert.Null(SQLiteUtils.OpenForScan(Path.Combine(dir, "missing"), item, "testbrowser"));
        }

        [Fact]
        public void ShredDriveChecksRefuseTheWindowsAndAppDrivesAndPeekAtTheTopFolder()
        {
            Assert.Equal("windows", ShredDrives.EntireBlockedReason(@"C:\", @"c:\", @"D:\"));
            Assert.Equal("app", ShredDrives.EntireBlockedReason(@"D:\", @"C:\", @"d:"));
            Assert.Null(ShredDrives.EntireBlockedReason(@"E:\", @"C:\", @"D:\"));

            var root = TestData.NewFolder();
            Directory.CreateDirectory(Path.Combine(root, "Photos"));
            foreach (var n in new[] { "a.txt", "b.txt", "c.txt" }) File.WriteAllText(Path.Combine(root, n), n);
            int count;
            var first = ShredDrives.FirstEntries(root, 2, out count);
            Assert.Equal(4, count);
            Assert.Equal(new[] { "Photos", "a.txt" }, first.ToArray());
            Assert.Empty(ShredDrives.FirstEntries(Path.Combine(root, "gone"), 6, out count));
            Assert.Equal(0, count);
            Assert.False(ShredDrives.Present(Path.Combine(root, "gone")));
            // Every listed drive names its root and sizes.
            Assert.All(ShredDrives.List(), d => Assert.True(d.TotalBytes > 0 && !string.IsNullOrEmpty(d.Root)));
        }

        [Fact]
        public void ServiceIsRestartedAtMostOnceAMinuteAndThirdRestartInAnHourWarnsOncePerDay()
        {
            var now = new DateTime(2026, 5, 1, 8, 0, 0);
            var self = new SelfProtection(() => now);
            Assert.False(self.ShouldRestartService(true));
            Assert.True(self.ShouldRestartService(false));
            Assert.False(self.ShouldRestartService(false));
            Assert.False(self.RecordRestart());
            now = now.AddMinutes(20); Assert.True(self.ShouldRestartService(false)); Assert.False(self.RecordRestart());
            now = now.AddMinutes(20); Assert.True(self.RecordRestart());
            now = now.AddMinutes(20); Assert.False(self.RecordRestart());
            // Restarts older than an hour no longer count; a day later the warning may come again.
            now = now.AddDays(1); Assert.False(self.RecordRestart());
            Assert.False(self.RecordRestart());
            Assert.True(self.RecordRestart());
            Assert.NotEqual("Secure.SelfProtection.KeepsClosing", SelfProtection.KeepsClosingMessage);
        }

        [Fact]
        public void ProcessMonitorMeasuresCpuBetweenSnapshotsAndEndsAProcess()
        {
            var mon = new ProcessMonitorService();
            var self = System.Diagnostics.Process.GetCurrentProcess().Id;
            Assert.Equal(0f, mon.Snapshot(false).Single(p => p.Pid == self).CpuPercent);
            var until = DateTime.UtcNow.AddMilliseconds(300);
            while (DateTime.UtcNow < until) { }
            var me = mon.Snapshot(false).Single(p => p.Pid == self);
            Assert.True(me.CpuPercent > 0);
            Assert.True(me.MemoryMB > 1);
            Assert.Null(me.Trust);

            using (var child = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
            {
                Assert.True(ProcessMonitorService.EndProcess(child.Id));
                Assert.True(child.HasExited);
                Assert.False(ProcessMonitorService.EndProcess(child.Id));
            }
        }

        [Fact]
        public void AlertFlagsNameTheCountryAndHowRecentlyTheProgramArrived()
        {
            var now = new DateTime(2026, 6, 10, 12, 0, 0, DateTimeKind.Utc);
            Assert.Equal("Installed today", AlertWording.Arrived(now.AddMinutes(-5), now));
            Assert.Equal("Installed yesterday", AlertWording.Arrived(now.AddDays(-1), now));
            Assert.Equal("Installed 3 days ago", AlertWording.Arrived(now.AddDays(-3), now));
            Assert.Null(AlertWording.Arrived(now.AddDays(-7), now));
            Assert.Null(AlertWording.Arrived(null, now));
            Assert.StartsWith("Sends data to ", AlertWording.SendingTo("SG"));
            Assert.Null(AlertWording.SendingTo(""));
            Assert.Null(AlertWording.SendingTo("not a country"));
        }

        [Fact]
        public void ApplicationsSectionGroupsCleanItemsUnderTheirProgram()
        {
            var merged = AppSection.Merge(new List<string> { "Spotify", "Adobe Reader" }, new List<string> { "Spotify offline cache", "Discord cache" }, "Junk files", System.Globalization.CultureInfo.InvariantCulture);
            Assert.Equal(new[] { "Adobe Reader|Junk files|True", "Discord cache|Discord cache|True", "Spotify|Junk files|True", "Spotify|Spotify offline cache|False" },
                merged.Select(e => e.Program + "|" + e.Label + "|" + e.First).ToArray());
            Assert.Equal(new[] { true, false, true, false }, merged.Select(e => e.IsJunk).ToArray());
            Assert.Equal(new[] { 1, 1, 0, 0 }, merged.Select(e => e.Index).ToArray());
        }

        [Fact]
        public void ProLinksCarryWhatTheScanRemovedAndWhereTheyWereOpened()
        {
            var tally = new CleanTally();
            tally.Removed("junk", "Temp", 12, 3L << 20);
            tally.Removed("cookies", "Trackers", 40);
            var link = ScanResultsLink.Done(tally, new List<string> { "junk", "cookies", "registry" }, true, 2, "5.1.0");
            Assert.StartsWith(Services.Definitions.Constants.BuyNowUrlFree_New + "?src=app-done", link);
            Assert.Contains("&c_junk=12&c_cookies=40&c_registry=0&mb=3&left=2", link);
            Assert.DoesNotContain("left=", ScanResultsLink.Done(tally, null, false, 0, null));
            Assert.Equal("app-secure-ransomware", ScanResultsLink.PlaceFor("secure:ransomware"));
            Assert.Equal("app", ScanResultsLink.PlaceFor(null));
            Assert.Equal("https://x.example/buy/?computer=pc1&token=t%2B1&feature=vpn&src=badge-app-tools", ProBadgeLinks.GetProUrl("https://x.example/buy/", "pc1", "t+1", "vpn", "tools"));
        }

        [Fact]
        public void ScanPlacesAndShredDrivesComeFromTheFixedDrives()
        {
            var places = PCUtils.GetSpywareOptionViewModels();
            Assert.All(places, p => Assert.True(p.Paths.Length > 0 && !string.IsNullOrEmpty(p.RegistrySettingsKey)));
            Assert.Equal(places.Where(p => p.IsDriveOption).Select(p => p.RegistrySettingsKey).Distinct().Count(), places.Count(p => p.IsDriveOption));
            Assert.All(PCUtils.GetDrivesForShredding(), d => Assert.True(d.IsDriveOption && d.TotalSpaceInBytes >= d.FreeSpaceInBytes));
            Assert.EndsWith(" GB", PCUtils.GetTotalHDDSize());
            // Without WMI the descriptions fall back (Windows version) or stay empty.
            Assert.NotNull(PCUtils.GetOperatingSystem());
            Assert.Equal("", PCUtils.GetProcessorSpeed());
        }

        // A deleted file's record as NTFS writes it: header, update sequence, $FILE_NAME and a non-resident $DATA.
        static byte[] DeletedRecord(string name, DateTime modifiedUtc)
        {
            var r = new byte[1024];
            Action<int, byte[]> put = (at, b) => Buffer.BlockCopy(b, 0, r, at, b.Length);
            put(0, System.Text.Encoding.ASCII.GetBytes("FILE"));
            put(4, BitConverter.GetBytes((ushort)48)); put(6, BitConverter.GetBytes((ushort)3));
            put(20, BitConverter.GetBytes((ushort)56)); put(22, BitConverter.GetBytes((ushort)0));
            put(48, new byte[] { 0xCD, 0xAB, 0x11, 0x22, 0x33, 0x44 });
            var nameBytes = System.Text.Encoding.Unicode.GetBytes(name);
            int contentLength = 66 + nameBytes.Length, fnLength = (24 + contentLength + 7) / 8 * 8;
            put(56, BitConverter.GetBytes(0x30u)); put(60, BitConverter.GetBytes(fnLength)); put(76, BitConverter.GetBytes((ushort)24));
            put(80, BitConverter.GetBytes(0x1234L | (3L << 48))); put(96, BitConverter.GetBytes(modifiedUtc.ToFileTimeUtc()));
            r[80 + 64] = (byte)name.Length; r[80 + 65] = 1; put(80 + 66, nameBytes);
            int d = 56 + fnLength;
            put(d, BitConverter.GetBytes(0x80u)); put(d + 4, BitConverter.GetBytes(80)); r[d + 8] = 1;
            put(d + 32, BitConverter.GetBytes((ushort)64)); put(d + 48, BitConverter.GetBytes(70000L));
            put(d + 64, new byte[] { 0x21, 0x10, 0x00, 0x10, 0x11, 0x05, 0xF0, 0x00 });
            put(d + 80, BitConverter.GetBytes(0xFFFFFFFFu));
            put(510, new byte[] { 0xCD, 0xAB }); put(1022, new byte[] { 0xCD, 0xAB });
            return r;
        }

        [Fact]
        public void DeletedFileRecordGivesNameFolderSizeAndWhereItsDataLay()
        {
            var when = new DateTime(2026, 2, 3, 4, 5, 6, DateTimeKind.Utc);
            var record = DeletedRecord("secret.docx", when);
            Assert.True(Services.FileRecovery.NtfsRecoveryService.ApplyFixups(record));
            Assert.Equal(new byte[] { 0x11, 0x22 }, record.Skip(510).Take(2).ToArray());
            var f = Services.FileRecovery.NtfsRecoveryService.ParseRecord(record, 40);
            Assert.Equal("secret.docx", f.Name);
            Assert.Equal(0x1234, f.ParentRecord);
            Assert.Equal(70000, f.Size);
            Assert.Equal(when, f.Modified);
            Assert.Equal(new[] { Tuple.Create(4096L, 16L), Tuple.Create(4080L, 5L) }, f.Runs.ToArray());

            // A torn record (a sector's check value does not match) is not read.
            var torn = DeletedRecord("x.txt", when);
            torn[1022] = 0;
            Assert.False(Services.FileRecovery.NtfsRecoveryService.ApplyFixups(torn));
            Assert.True(Services.FileRecovery.NtfsRecoveryService.IsSafeTarget(@"C:\", @"D:\Recovered"));
            Assert.False(Services.FileRecovery.NtfsRecoveryService.IsSafeTarget(@"C:\", @"c:\Users\x"));
            using (var svc = new Services.FileRecovery.NtfsRecoveryService("C"))
                Assert.True(svc.ScanDeleted(CancellationToken.None, null, 10).IsFaulted);
        }
    }

    // The Mono registry store is shared with the other registry tests, so these do not run alongside them.
    [Collection("ProductRegistry")]
    public class ServicesRootRegistryTests
    {
        public ServicesRootRegistryTests() { TestData.Isolate(); }

        [Fact]
        public void StartupListReadsCommandsAndTheirPrograms()
        {
            using (WindwsStartupOptimizerUtils.Quick())
                Assert.NotNull(new WindwsStartupOptimizerUtils(null).getStartupItemList());
            Assert.Equal(@"C:\Program Files\App\app.exe", WindwsStartupOptimizerUtils.ExePart("\"C:\\Program Files\\App\\app.exe\" --tray"));
            Assert.Equal(@"C:\Tools\sync.EXE", WindwsStartupOptimizerUtils.ExePart(@"C:\Tools\sync.EXE /min"));
            Assert.Equal("rundll32", WindwsStartupOptimizerUtils.ExePart("rundll32 shell32.dll,Control_RunDLL"));
        }

        [Fact]
        public void ScanStatisticsAreSavedFromTheLiveCountersAndReadBack()
        {
            var key = @"Software\DraleRelTests\" + Guid.NewGuid().ToString("N");
            try
            {
                var stats = new UsageStatisticsUtils(null, key);
                Assert.Null(stats.getLastScanTime());
                Assert.Equal(0, stats.GetTrackingCookiesErrors());

                stats.live_FileSpyware = 3;
                stats.live_TrackingCookies = 41;
                stats.live_RegistryErrors = 17;
                stats.live_WindowsBloatWareFileSize = 5UL << 30;
                Assert.Equal(41, stats.getLiveTrackingCookiesErrors());
                stats.saveLiveDetectedErrors();
                stats.resetLiveCounters();
                Assert.Equal(0, stats.getLiveTrackingCookiesErrors());

                var read = new UsageStatisticsUtils(null, key);
                Assert.Equal(3, read.GetErrorItemCounter(ErrorTypes.ThreatsFound));
                Assert.Equal(41, read.GetTrackingCookiesErrors());
                Assert.Equal(17, read.GetRegistryErrors());
                Assert.Equal(5UL << 30, read.GetWindowsBloatWareFileSizeScanned());
                Assert.True((DateTime.Now - read.getLastScanTime().Value).TotalMinutes < 1);
                // Nothing cleaned was recorded yet.
                Assert.Equal(0, read.GetRegistryErrorsCleaned());
                Assert.Equal(0UL, read.GetWindowsBloatWareFileSizeRepaired());
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(key, false); }
        }
    }
}
