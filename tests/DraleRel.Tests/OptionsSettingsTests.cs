using System;
using System.IO;
using Microsoft.Win32;
using Services.Reputation;
using Services.Utils;
using Xunit;

namespace DraleRel.Tests
{
    /* The Options screen's settings: the Explorer menu entries the settings cards toggle, and forgetting a reported false positive. */
    public class OptionsSettingsTests
    {
        [Fact]
        public void MenuEntriesToggledOnAreReportedRegisteredAndOffAgainAfterRemoval()
        {
            var root = @"Software\DraleRelTests\" + Guid.NewGuid().ToString("N");
            var before = RegistryUtils.ClassesKey;
            RegistryUtils.ClassesKey = root + @"\";
            try
            {
                RegistryUtils.CreateShredderContextMenu();
                Assert.True(RegistryUtils.IsShredderContextMenuRegistered());
                Assert.False(RegistryUtils.IsUninstallContextMenuRegistered());
                using (var cmd = Registry.CurrentUser.OpenSubKey(root + @"\Directory\shell\DraleRelShred\command"))
                    Assert.Contains("--shredfile \"%1\"", (string)cmd.GetValue(""));

                RegistryUtils.RemoveShredderContextMenu(false);
                Assert.False(RegistryUtils.IsShredderContextMenuRegistered());
            }
            finally
            {
                RegistryUtils.ClassesKey = before;
                Registry.CurrentUser.DeleteSubKeyTree(root, false);
            }
        }

        sealed class Lab : FalsePositiveReporter
        {
            public int Sends;
            public Lab(string file) : base(file) { }
            protected override FpResult? Send(FpReport report) { Sends++; return FpResult.Sent; }
        }

        [Fact]
        public void AForgottenFalsePositiveIsSentAgain()
        {
            var lab = new Lab(Path.Combine(TestData.NewFolder(), "false-positives.json"));
            var d = new DetectionRef { Name = "Adware.Test", Path = @"C:\a\b.exe", Sha256 = "ab12" };

            Assert.Equal(FpResult.Sent, lab.Report(d, null, null));
            Assert.Equal(FpResult.AlreadyKnown, lab.Report(d, null, null));

            lab.Forget(d);
            Assert.Equal(FpResult.Sent, lab.Report(d, null, null));
            Assert.Equal(2, lab.Sends);
        }
    }
}
