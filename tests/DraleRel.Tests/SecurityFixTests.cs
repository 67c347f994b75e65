using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Services;
using Services.Antispyware;
using Services.Models;
using Services.QuickCheck;
using Services.Rescue;
using Services.SecurityChecks;
using Xunit;

namespace DraleRel.Tests
{
    public class SecurityFixTests
    {
        public SecurityFixTests() { TestData.Isolate(); }

        [Fact]
        public void SecurityHolesAreFixedInThePartsTheScopeAllows()
        {
            var keyPath = @"Software\DraleRelTests\" + Guid.NewGuid().ToString("N");
            try
            {
                using (var machine = Registry.CurrentUser.CreateSubKey(keyPath + @"\HKLM"))
                using (var user = Registry.CurrentUser.CreateSubKey(keyPath + @"\HKCU"))
                {
                    const string explorer = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer";
                    using (var k = machine.CreateSubKey(explorer)) k.SetValue("NoDriveTypeAutoRun", 0x91, RegistryValueKind.DWord);
                    var rescue = new RescueCenter(TestData.NewFolder());
                    var fixer = new SecurityFixService(machine, user) { Rescue = rescue };

                    Assert.True(SecurityFixService.HasMachinePart("autorun") && SecurityFixService.HasUserPart("autorun"));
                    Assert.False(SecurityFixService.HasMachinePart("fileext"));

                    // The service did the machine part: only the user's value is written here.
                    fixer.Scope = SecurityFixService.FixScope.UserOnly;
                    Assert.True(fixer.Fix(new SecurityCheckItem { Id = "autorun", Name = "AutoRun" }).Fixed);
                    using (var k = machine.OpenSubKey(explorer)) Assert.Equal(0x91, k.GetValue("NoDriveTypeAutoRun"));
                    using (var k = user.OpenSubKey(explorer)) Assert.Equal(0xFF, k.GetValue("NoDriveTypeAutoRun"));

                    fixer.Scope = SecurityFixService.FixScope.All;
                    var smb = fixer.Fix(new SecurityCheckItem { Id = null, Name = "smb1" });
                    Assert.True(smb.Fixed);
                    Assert.True(smb.NeedsRestart);
                    using (var k = machine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters")) Assert.Equal(0, k.GetValue("SMB1"));

                    Assert.Null(fixer.Fix(new SecurityCheckItem { Id = "antivirus" }));

                    // Undo puts the user's missing value back to missing.
                    var first = rescue.List().Single(e => e.Steps.Any(s => s.Path.EndsWith(explorer)));
                    Assert.Empty(rescue.Undo(first.Id));
                    using (var k = user.OpenSubKey(explorer)) Assert.Null(k.GetValue("NoDriveTypeAutoRun"));
                }
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(keyPath, false); }
        }

        [Fact]
        public void FirewallProfilesAreNamedForNetshAndOthersRefused()
        {
            Assert.Equal("privateprofile", SecurityCheckService.NetshProfile("Private"));
            Assert.Null(SecurityCheckService.NetshProfile("Home"));
            Assert.False(SecurityCheckService.EnableFirewallProfile("Home"));
        }

        [Fact]
        public void QuickCheckFindingsThatAreFilesGoToQuarantine()
        {
            var dir = TestData.NewFolder();
            var bad = Path.Combine(dir, "bad.exe");
            File.WriteAllText(bad, "x");
            var quarantine = new QuarantineService(Path.Combine(dir, "q"));
            var findings = new[]
            {
                new QuickFinding { Name = "Bad", Path = bad, Threat = "Trojan.Test" },
                new QuickFinding { Name = "Gone", Path = Path.Combine(dir, "gone.exe") },
                new QuickFinding { Name = "Key", Place = "Run key" },
            };
            var outcomes = new QuickCheckService(quarantine).CleanChecked(findings, new RescueCenter(TestData.NewFolder()));
            Assert.Equal(findings, outcomes.Select(o => o.Finding));
            Assert.True(outcomes[0].Result.Done);
            Assert.False(File.Exists(bad));
            Assert.Equal("Trojan.Test", quarantine.List().Single().ThreatName);
            Assert.Contains("Bad was moved to quarantine", outcomes[0].Result.Note);
            Assert.Equal(CleanSkipReason.AlreadyClean, outcomes[1].Result.Reason);
            Assert.Equal(CleanSkipReason.ManualRemoval, outcomes[2].Result.Reason);
            Assert.Equal("Run key", outcomes[2].Result.Detail);
        }
    }
}
