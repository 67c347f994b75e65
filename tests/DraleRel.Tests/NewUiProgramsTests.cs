/* The new UI's program and process lists: the uninstaller screen's rows from the uninstall keys, and rows in trust order. */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FennoLin.ViewModels.NewUi.Screens;
using Microsoft.Win32;
using Services.Model.Uninstaller;
using Services.TrustRating;
using Services.Uninstaller;
using Xunit;

namespace DraleRel.Tests
{
    public class NewUiProgramsTests
    {
        public NewUiProgramsTests() { TestData.Isolate(); }

        [Fact]
        public void UninstallerScreenFindsAProgramByNameAndPublisherAndDropsItOnRemoval()
        {
            string name = "App" + Guid.NewGuid().ToString("N").Substring(0, 12);
            string key = UninstallerService.UninstallKey + "\\DraleRelTests_" + Guid.NewGuid().ToString("N");
            string folder = Path.Combine(TestData.NewFolder(), name);
            Directory.CreateDirectory(folder);
            using (var k = Registry.CurrentUser.CreateSubKey(key))
            {
                k.SetValue("DisplayName", name);
                k.SetValue("Publisher", "DraleRelTests");
                k.SetValue("InstallLocation", folder);
                k.SetValue("UninstallString", "\"" + Path.Combine(folder, "uninst.exe") + "\" /S");
            }
            try
            {
                // the base service: the program's own class also draws icons (WPF, which Mono lacks)
                var svc = new UninstallerService(null);
                var vm = new UninstallerViewModel { KeepGivenOrder = true };
                vm.Programs = svc.GetInstalledApps().Select(a => new ProgramRow { Name = a.Name, Publisher = a.Publisher, Data = a }).ToList();

                Assert.Null(vm.Find(name + "|"));
                var row = vm.Find(name + "|DraleRelTests");
                Assert.Equal(folder, ((InstalledAppModel)row.Data).Path);

                vm.Search = name;
                vm.Remove(name + "|DraleRelTests");
                Assert.Null(vm.Find(name + "|DraleRelTests"));
                Assert.Empty(vm.Programs);
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(key, false); }
        }

        [Fact]
        public void RowsComeSuspiciousFirstThenUnknownThenSafeAndMissingLast()
        {
            Func<string, TrustResult, Tuple<string, string>> row = (n, t) => Tuple.Create(n, TrustDisplay.Label(t));
            var rows = new List<Tuple<string, string>>
            {
                row("zeta", new TrustResult { Level = TrustLevel.Signed }),
                row("alpha", new TrustResult { Level = TrustLevel.Safe, FileMissing = true }),
                row("mid", new TrustResult { Level = TrustLevel.Dangerous }),
                row("beta", new TrustResult { Level = TrustLevel.Unknown }),
                row("Alpha2", new TrustResult { Level = TrustLevel.Known }),
            };

            Assert.Equal(new[] { "mid", "beta", "Alpha2", "zeta", "alpha" }, rows.ByTrust(0, r => r.Item2, r => r.Item1).Select(r => r.Item1));
        }
    }
}
