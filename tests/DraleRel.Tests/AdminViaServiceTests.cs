using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Services;
using Services.Admin;
using Services.MissingDlls;
using Services.NetworkSettings;
using Services.Persistence;
using Services.SecurityChecks;
using Xunit;

namespace DraleRel.Tests
{
    /* The step-06 helpers of a clean reach the service through the one admin contract: an
       AdminServiceHost started here serves their ops as the service does. The pipe name is static,
       so the tests of the contract run one after another. */
    [Collection("AdminPipe")]
    public class AdminViaServiceTests : IDisposable
    {
        readonly string _defaultPipe = AdminServiceHost.PipeName;

        public AdminViaServiceTests() { AdminServiceHost.PipeName = "DraleRelTests-" + Guid.NewGuid().ToString("N"); }

        public void Dispose() { AdminServiceHost.PipeName = _defaultPipe; }

        [Fact]
        public void ServiceFixesWhatTheAppMayNotAndItsAnswersAreRead()
        {
            using (var host = new AdminServiceHost(TestData.NewFolder(), s => { }))
            {
                host.Start();
                Assert.True(SpywareViaService.ServiceUp());
                // The service puts a network setting back itself (a proxy switched on under a test key here).
                string proxyKey = @"Software\DraleRelTests\" + Guid.NewGuid().ToString("N");
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(proxyKey)) k.SetValue("ProxyEnable", 1);
                var finding = new NetFinding { Name = "Proxy", Area = "proxy", MachineWide = true, Target = @"HKEY_CURRENT_USER\" + proxyKey, Value = "ProxyEnable" };
                try
                {
                    Assert.True(SpywareViaService.ServiceCanFix(finding));
                    Assert.True(SpywareViaService.Fix(finding).Done);
                    Assert.Equal(0, Microsoft.Win32.Registry.GetValue(finding.Target, "ProxyEnable", null));
                }
                finally { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(proxyKey, false); }

                // A startup value is removed by the service; a service entry is not the scanner's to remove.
                string runKey = @"Software\DraleRelTests\" + Guid.NewGuid().ToString("N");
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(runKey)) k.SetValue("Updater", "updater.exe");
                try
                {
                    Assert.True(PersistenceViaService.ServiceCanRemove(new PersistenceItem()));
                    Assert.True(PersistenceViaService.Remove(new PersistenceItem { Name = "Updater", Category = "run key", Location = @"HKCU\" + runKey }).Done);
                    Assert.Null(Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\" + runKey, "Updater", null));
                    var pers = PersistenceViaService.Remove(new PersistenceItem { Name = "Updater", Category = "service", Location = "Updater" });
                    Assert.False(pers.Done);
                    Assert.Equal(CleanSkipReason.Refused, pers.Reason);
                    Assert.Equal(nameof(CleanSkipReason.ManualRemoval), pers.Detail);
                }
                finally { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(runKey, false); }

                // A DLL of no runtime the service can install comes back not done, with why, in its place.
                var dlls = DllsViaService.Fix(new[] { new MissingDll { Dll = "a.dll" }, new MissingDll { Dll = "b.dll" } });
                Assert.Equal(new[] { "a.dll", "b.dll" }, dlls.Select(d => d.Item1.Dll).ToArray());
                Assert.False(dlls[1].Item2.Done);
                Assert.Equal("b.dll can't be put back here.", dlls[1].Item2.Detail);

                // The service writes the machine part of a security fix itself (Mono's emulated machine store here).
                const string lanman = @"SYSTEM\CurrentControlSet\Services\LanmanServer";
                bool hadKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(lanman) != null;
                try
                {
                    bool restart = false; string note = null;
                    Assert.True(SecurityFixViaService.Fix(new SecurityCheckItem { Id = "smb1" }, ref restart, ref note));
                    Assert.True(restart);
                    Assert.Equal(0, Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + lanman + @"\Parameters", "SMB1", null));
                    // Nothing fixable under the key is neither done nor failed.
                    restart = false;
                    Assert.Null(SecurityFixViaService.Fix(new SecurityCheckItem { Id = "other" }, ref restart, ref note));
                    Assert.Null(note);
                    Assert.False(restart);
                }
                finally
                {
                    if (hadKey) using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(lanman + @"\Parameters", true)) k?.DeleteValue("SMB1", false);
                    else Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(lanman, false);
                }

                Assert.False(AdminServiceHost.CanDoFor("nothing.served", finding));
            }
        }

        [Fact]
        public void WithoutTheServiceNothingIsDoneAndMachineWideTracesNeedAdmin()
        {
            Assert.False(SpywareViaService.ServiceUp());
            Assert.False(SecurityFixViaService.Active());
            Assert.Null(PersistenceViaService.Remove(new PersistenceItem { Name = "x" }));
            Assert.Null(SpywareViaService.Fix(new NetFinding { Name = "DNS" }));
            Assert.All(DllsViaService.Fix(new[] { new MissingDll { Dll = "a.dll" } }), r => Assert.Equal(CleanSkipReason.RightsNeeded, r.Item2.Reason));
            bool restart = false; string note = null;
            Assert.False(SecurityFixViaService.Fix(new SecurityCheckItem { Id = "smb1" }, ref restart, ref note));
            Assert.NotNull(note);

            Assert.True(SpywareViaService.NeedsAdmin(new PersistenceItem { Location = @"HKLM\Software\Run", Category = "run key" }, false));
            Assert.True(SpywareViaService.NeedsAdmin(new PersistenceItem { Location = "Updater", Category = "service" }, false));
            Assert.False(SpywareViaService.NeedsAdmin(new PersistenceItem { Location = @"HKCU\Software\Run", Category = "run key" }, false));
            Assert.True(SpywareViaService.NeedsAdmin(new NetFinding { MachineWide = true }, true));
            Assert.False(SpywareViaService.NeedsAdmin("a cookie", false));
        }

        [Fact]
        public void StartingAppHoldsTheServiceAlerts()
        {
            using (var host = new AdminServiceHost(TestData.NewFolder(), s => { }))
            {
                host.Start();
                Services.Admin.StartupHold.Begin();
                var until = DateTime.UtcNow.AddSeconds(5);
                while (Services.Admin.StartupHold.Left == TimeSpan.Zero && DateTime.UtcNow < until) Thread.Sleep(50);
                Assert.InRange(Services.Admin.StartupHold.Left, TimeSpan.FromSeconds(50), Services.Admin.StartupHold.Length);
            }
        }
    }
}
