using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Services.QuickCheck;
using Services.SecretsGuard;
using Services.SecurityChecks;
using Services.WindowsRepair;
using Xunit;

namespace DraleRel.Tests
{
    /* The new UI's checks: security settings against their recommendation, the secrets file scan, the crash list and the quick check's places. */
    [Collection("ProductRegistry")]
    public class NewUiChecksTests
    {
        [Fact]
        public void SecurityChecksCompareTheCurrentSettingWithTheRecommendedOne()
        {
            string path = @"Software\DraleRelTests\" + Guid.NewGuid().ToString("N");
            try
            {
                using (var machine = Registry.CurrentUser.CreateSubKey(path + @"\machine"))
                using (var user = Registry.CurrentUser.CreateSubKey(path + @"\user"))
                {
                    using (var k = machine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System")) k.SetValue("EnableLUA", 0, RegistryValueKind.DWord);
                    using (var k = machine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server")) k.SetValue("fDenyTSConnections", 1, RegistryValueKind.DWord);
                    using (var k = user.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer")) k.SetValue("NoDriveTypeAutoRun", 0xFF, RegistryValueKind.DWord);
                    using (var k = machine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\PublicProfile")) k.SetValue("EnableFirewall", 0, RegistryValueKind.DWord);

                    var engine = new SecurityCheckEngine(machine, user);
                    engine.Scan(CancellationToken.None);
                    engine.ScanFirewallStatus();
                    Func<string, SecurityCheckItem> of = id => engine.Items.First(i => i.Id == id);

                    Assert.True(of("uac").IsIssue);
                    Assert.Equal("Off", of("uac").CurrentStatus);
                    Assert.Equal("On", of("uac").RecommendedStatus);
                    Assert.False(of("rdp").IsIssue);
                    // The user's value counts when the machine has none.
                    Assert.False(of("autorun").IsIssue);
                    // A missing value is read as Windows' own default: extensions hidden.
                    Assert.True(of("fileext").IsIssue);
                    Assert.Equal(SecurityRepair.Fix, of("fileext").Repair);

                    var firewall = engine.Items.Where(i => i.Id == "firewall").ToList();
                    Assert.Equal(new[] { "Domain", "Private", "Public" }, firewall.Select(i => i.FirewallProfile));
                    Assert.Equal(new[] { "Public" }, firewall.Where(i => i.IsIssue).Select(i => i.FirewallProfile));
                    Assert.All(firewall, i => Assert.Equal(SecurityRepair.EnableFirewall, i.Repair));
                }
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(path, false); }
        }

        [Fact]
        public void ACancelledSecurityScanAddsNothing()
        {
            var engine = new SecurityCheckEngine();
            engine.Scan(new CancellationToken(true));
            Assert.Empty(engine.Items);
        }

        [Fact]
        public void SecretsScannerFindsPlantedSecretsAndSkipsProgramFolders()
        {
            string root = TestData.NewFolder();
            File.WriteAllLines(Path.Combine(root, "notes.txt"), new[] { "shopping list", "aws key AKIAIOSFODNN7EXAMPLE", "password: hunter22" });
            Directory.CreateDirectory(Path.Combine(root, "node_modules"));
            File.WriteAllText(Path.Combine(root, "node_modules", "a.json"), "{\"password\": \"secret99\"}");
            File.WriteAllText(Path.Combine(root, "tool.exe"), "password=secret99");

            var found = SecretsScanner.Scan(root, CancellationToken.None);

            Assert.Equal(2, found.Count);
            Assert.All(found, f => Assert.Equal(Path.Combine(root, "notes.txt"), f.Path));
            var aws = found.Single(f => f.Kind == "aws");
            Assert.Equal(2, aws.Line);
            Assert.Equal("AKIA••••••••", aws.Masked);
            var pw = found.Single(f => f.Kind == "password");
            Assert.Equal(3, pw.Line);
            Assert.Equal("h•••••••", pw.Masked);
            Assert.DoesNotContain(found, f => f.Masked.Contains("hunter"));
        }

        [Fact]
        public void CrashesAreGroupedByProgramWithTheirFix()
        {
            var now = new DateTime(2026, 12, 18, 15, 0, 0);
            var crashes = new List<CrashRecord>
            {
                new CrashRecord { Kind = "App stopped working", Time = now.AddHours(-1), ExePath = @"C:\Apps\Tool\tool.exe", AppName = "tool.exe" },
                new CrashRecord { Kind = "App stopped responding", Time = now.AddDays(-3), ExePath = @"C:\Apps\Tool\TOOL.EXE", AppName = "tool.exe" },
                new CrashRecord { Kind = CrashGroups.BlueScreen, Time = now.AddDays(-1) },
                new CrashRecord { Kind = CrashGroups.Explorer, Time = now.AddDays(-10), AppName = "explorer.exe" },
                new CrashRecord { Kind = CrashGroups.Shutdown, Time = now.AddDays(-2) },
            };

            var groups = CrashGroups.Group(crashes, now, p => "Tool");

            Assert.Equal(new[] { "Tool", "Blue screen", "Unexpected shutdown", "Windows Explorer restarted" }, groups.Select(g => g.Name));
            Assert.Equal(new[] { CrashFix.RepairApp, CrashFix.TryRepair, CrashFix.None, CrashFix.AllClear }, groups.Select(g => g.Fix).ToArray());
            Assert.Equal("App stopped working", groups[0].Newest.Kind);
            Assert.Equal("2 times, last today at " + Services.Localization.Loc.Time(now.AddHours(-1)), CrashGroups.Detail(groups[0], now));
            Assert.StartsWith("Once, yesterday at", CrashGroups.Detail(groups[1], now));
            Assert.Null(groups[2].Button);
            Assert.Empty(CrashGroups.Group(null, now, CrashGroups.NameFromFile));
        }

        [Fact]
        public void ACrashingProgramIsFoundAmongStoreAndInstalledApps()
        {
            Assert.Equal("Microsoft.WindowsCalculator_8wekyb3d8bbwe",
                CrashGroups.StorePackageFamily(@"C:\Program Files\WindowsApps\Microsoft.WindowsCalculator_11.2210.0.0_x64__8wekyb3d8bbwe\CalculatorApp.exe"));
            Assert.Null(CrashGroups.StorePackageFamily(@"C:\Apps\Tool\tool.exe"));

            var apps = new List<Tuple<string, string, string>>
            {
                Tuple.Create(@"C:\Apps\Other", (string)null, "Other"),
                Tuple.Create((string)null, @"""C:\Apps\Icon\icon.exe"",0", "Icon App"),
                Tuple.Create(@"C:\Apps\Tool\", (string)null, "Tool"),
            };
            Assert.Equal(2, CrashGroups.MatchInstalled(@"C:\Apps\Tool\bin\tool.exe", "x", apps));
            Assert.Equal(1, CrashGroups.MatchInstalled(@"C:\Apps\Icon\icon.exe", "x", apps));
            Assert.Equal(0, CrashGroups.MatchInstalled(null, "other", apps));
            Assert.Equal(-1, CrashGroups.MatchInstalled(@"D:\gone.exe", "Gone", apps));
        }

        [Fact]
        public void QuickCheckFindsKnownSpywareInItsPlaces()
        {
            string place = TestData.NewFolder();
            Directory.CreateDirectory(Path.Combine(place, "updater", "deep"));
            File.WriteAllText(Path.Combine(place, "evil.exe"), "x");
            File.WriteAllText(Path.Combine(place, "updater", "evil.js"), "x");
            File.WriteAllText(Path.Combine(place, "updater", "deep", "evil.exe"), "x");
            File.WriteAllText(Path.Combine(place, "evil.txt"), "x");
            File.WriteAllText(Path.Combine(place, "good.exe"), "x");

            var found = QuickCheckScanner.Scan(p => Path.GetFileNameWithoutExtension(p) == "evil" ? "Trojan.Test" : null,
                CancellationToken.None, new[] { place, place });

            Assert.Equal(new[] { Path.Combine(place, "evil.exe"), Path.Combine(place, "updater", "evil.js") }, found.Select(f => f.Path).OrderBy(p => p));
            Assert.All(found, f => Assert.Equal("Trojan.Test", f.Threat));
            Assert.All(found, f => Assert.Equal(place, f.Place));
            Assert.Empty(QuickCheckScanner.Scan(p => "x", CancellationToken.None, new[] { Path.Combine(place, "missing") }));
        }

        [Fact]
        public void ProChecksMorePlacesThanTheQuickCheck()
        {
            var pro = ScanLocations.Pro(new[] { @"D:\" }, new[] { @"C:\Users\ann" });
            Assert.True(ScanLocations.Quick.All(q => pro.Contains(q)));
            Assert.Contains(@"C:\Users\ann", pro);
            Assert.True(pro.Count > ScanLocations.Pro(new string[0], new string[0]).Count);
            Assert.Equal("DraleRel Pro also checks 28 more places.", ScanLocations.UpsellLine(28));
        }
    }
}
