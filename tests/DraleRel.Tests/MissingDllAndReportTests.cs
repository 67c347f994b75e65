using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Services;
using Services.Definitions;
using Services.MissingDlls;
using Services.TrustRating;
using Xunit;

namespace DraleRel.Tests
{
    public class MissingDllAndReportTests
    {
        public MissingDllAndReportTests() { TestData.Isolate(); }

        [Fact]
        public void AProgramWhoseImportedDllIsNowhereIsFound()
        {
            var dir = TestData.NewFolder();
            var exe = Path.Combine(dir, "tool.exe");
            File.Copy(typeof(MissingDllService).Assembly.Location, exe);
            Assert.Contains("mscoree.dll", MissingDllService.Imports(exe, out _), StringComparer.OrdinalIgnoreCase);

            var found = MissingDllService.Scan(new List<string> { exe }, 30).Single();
            Assert.Equal("mscoree.dll", found.Dll, StringComparer.OrdinalIgnoreCase);
            Assert.Equal("tool", found.Program);
            Assert.Equal(exe, found.ProgramPath);
            Assert.Equal("imports", found.Source);
            Assert.Equal(DllFixKind.ReadOnlyRepair, found.Fix);
            Assert.False(found.Fixable);

            // Beside the program it is found.
            File.WriteAllText(Path.Combine(dir, "mscoree.dll"), "x");
            Assert.Empty(MissingDllService.Scan(new List<string> { exe }, 30));
        }

        [Fact]
        public void MissingDllsAreFixedByTheirRuntimeOrLeftForTheUser()
        {
            Assert.Equal("vc", MissingDllService.RuntimeOf("MSVCP140.dll"));
            Assert.Equal("vc", MissingDllService.RuntimeOf("vcruntime140_1.dll"));
            Assert.Equal("directx", MissingDllService.RuntimeOf("d3dx9_43.dll"));
            Assert.Null(MissingDllService.RuntimeOf("libfoo.dll"));
            Assert.Equal(DllFixKind.Runtime, MissingDllService.FixOf("xinput1_3.dll"));
            Assert.Equal(DllFixKind.ReinstallProgram, MissingDllService.FixOf("libfoo.dll"));
            Assert.Null(RuntimeInstaller.PackageOf(new MissingDll { Dll = "libfoo.dll" }));
            Assert.Equal("directx", RuntimeInstaller.PackageOf(new MissingDll { Dll = "d3dx9_43.dll" }));
        }

        [Fact]
        public void PopupsNameTheProgramAndTheMissingDll()
        {
            Assert.True(MissingDllService.ParsePopup("Application popup: game.exe - System Error : The code execution cannot proceed because MSVCP140.dll was not found. Reinstalling the program may fix this problem.", out var exe, out var dll));
            Assert.Equal("game.exe", exe);
            Assert.Equal("MSVCP140.dll", dll);
            Assert.False(MissingDllService.ParsePopup("Application popup: game.exe - Application Error : The instruction referenced memory.", out _, out _));
        }

        [Fact]
        public void RuntimeInstallFailuresAreReportedPerDll()
        {
            var saved = RuntimeInstaller.Installers.ToDictionary(p => p.Key, p => p.Value);
            try
            {
                using (var server = StandIn.Start(TestData.NewFolder()))
                {
                    foreach (var k in saved.Keys.ToList()) RuntimeInstaller.Installers[k] = new[] { server.BaseAddress.TrimEnd('/') + "/none/" + k + ".exe", "/quiet" };
                    var vc = new MissingDll { Dll = "msvcp140.dll", Program = "game" };
                    var other = new MissingDll { Dll = "libfoo.dll", Program = "game" };
                    var results = new RuntimeInstaller().Fix(new[] { vc, other });
                    Assert.Same(vc, results[0].Item);
                    Assert.False(results[0].Fixed);
                    Assert.StartsWith("The runtime could not be downloaded", results[0].Message);
                    Assert.False(results[1].Fixed);
                    Assert.Equal("libfoo.dll can't be put back here.", results[1].Message);
                }
            }
            finally { foreach (var p in saved) RuntimeInstaller.Installers[p.Key] = p.Value; }
        }

        [Fact]
        public void SystemReportPartsArriveWithTheirPlaceDataAndFile()
        {
            var name = "DraleRelTest-" + Guid.NewGuid().ToString("N");
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\RunOnce"))
                key.SetValue(name, "\"/opt/vendor/setup.exe\" /finish");
            try
            {
                var parts = new List<List<SystemItem>>();
                SystemReportItems.ReadStreaming(null, false, part => parts.Add(part.ToList()));
                Assert.DoesNotContain(parts, p => p.Count == 0);
                var item = parts.SelectMany(p => p).Single(i => i.DisplayName == name);
                Assert.Equal(SystemItemType.RegistryRunOnceHKCU, item.Type);
                Assert.Equal(@"HKCU\Software\Microsoft\Windows\CurrentVersion\RunOnce", SystemReportItems.LocationOf(item));
                Assert.Equal("\"/opt/vendor/setup.exe\" /finish", SystemReportItems.DataOf(item));
                Assert.Equal("/opt/vendor/setup.exe", SystemReportItems.TargetFileOf(item));
                Assert.Equal(TrustLevel.Unknown, SystemReportItems.Rate(item).Level);
            }
            finally
            {
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\RunOnce"))
                    key.DeleteValue(name, false);
            }
        }

        [Fact]
        public void SystemReportEntriesKeepTheirKeyAndServicesShowNoData()
        {
            var service = new SystemItem { Key = "Spooler", DisplayName = "Print Spooler", Value = "Spooler", Type = SystemItemType.Service };
            Assert.Equal(SystemReportItems.KeyOf(service), SystemReportItems.KeyOf(new SystemItem { Key = "Spooler", DisplayName = "Print Spooler", Type = SystemItemType.Service }));
            Assert.Null(SystemReportItems.DataOf(service));
            Assert.Null(SystemReportItems.TargetFileOf(service));
            Assert.Null(SystemReportItems.Rate(service));
            Assert.Equal("Services", SystemReportItems.LocationOf(service));
            Assert.Equal(@"Task Scheduler \Vendor", SystemReportItems.LocationOf(new SystemItem { Key = @"\Vendor\Update", Type = SystemItemType.ScheduledTask }));
        }
    }
}
