using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Services.Definitions;
using Services.Infrastructure;
using Services.Uninstaller;
using Services.Utils;
using Xunit;

namespace DraleRel.Tests
{
    /* The service's worker loop (004): installed apps come from uninstall entries made under a test
       key; one that is removed is scanned and handed to the updater through the leftovers file. The
       signed-in user is the test's own HKEY_USERS hive and the install path the machine value, put
       back afterwards. */
    [Collection("ProductRegistry")]
    public class ServiceWorkerTests : IDisposable
    {
        readonly string _id = Guid.NewGuid().ToString("N");
        readonly string _uninstall;
        readonly string _hive;
        readonly object _installPath;
        readonly string _leftovers = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Constants.FennoLinAppName, "leftovers");

        public ServiceWorkerTests()
        {
            _uninstall = UninstallerService.UninstallKey + @"\DraleRelTests-" + _id;
            _hive = "S-1-5-21-DraleRelTests-" + _id;
            Registry.Users.CreateSubKey(_hive + @"\" + Constants.REGISTRY_MAIN_KEY).Dispose();
            using (var k = Registry.LocalMachine.CreateSubKey(Constants.REGISTRY_MAIN_KEY))
            {
                _installPath = k.GetValue("InstallPath");
                k.SetValue("InstallPath", TestData.NewFolder());
            }
            File.Delete(_leftovers);
        }

        public void Dispose()
        {
            try { Registry.CurrentUser.DeleteSubKeyTree(_uninstall, false); } catch (Exception) { }
            try { Registry.Users.DeleteSubKeyTree(_hive, false); } catch (Exception) { }
            using (var k = Registry.LocalMachine.CreateSubKey(Constants.REGISTRY_MAIN_KEY))
                if (_installPath != null) k.SetValue("InstallPath", _installPath); else k.DeleteValue("InstallPath", false);
            try { File.Delete(_leftovers); } catch (Exception) { }
        }

        // The service with its baseline of the test's apps, as OnStart seeds it.
        SydeFen.FennoLinUninstaller ServiceWith(string name, string folder)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(_uninstall))
            {
                k.SetValue("DisplayName", name);
                k.SetValue("DisplayVersion", "1.0");
                k.SetValue("UninstallString", Path.Combine(folder, "uninst.exe"));
                k.SetValue("InstallLocation", folder);
            }
            var svc = new SydeFen.FennoLinUninstaller { uninstallerService = new UninstallerService(null) };
            svc.installedApps = svc.uninstallerService.GetInstalledApps().Where(a => a.Name == name).ToList();
            svc.installedApps.ForEach(svc.uninstallerService.SetAppExiles);
            Assert.Single(svc.installedApps);
            return svc;
        }

        static void Tick(SydeFen.FennoLinUninstaller svc)
        {
            svc.MonitorTick(new FileErrorRepairUtils(new LoggerNLog(), null, null));
        }

        [Fact]
        public void RemovedApp_IsScannedAndItsLeftoversReachTheUpdatersPopup()
        {
            string folder = TestData.NewFolder();
            File.WriteAllText(Path.Combine(folder, "tool.exe"), "left behind");
            File.WriteAllText(Path.Combine(folder, "settings.ini"), "x=1");
            string name = "Test Tool " + _id;
            var svc = ServiceWith(name, folder);
            Registry.CurrentUser.DeleteSubKeyTree(_uninstall);

            Tick(svc);

            // Read as the updater's popup reads it (its constructor needs WPF): Base64 of the UTF-8 JSON of an UninstalledAppVM.
            var app = Newtonsoft.Json.JsonConvert.DeserializeObject<EvlaNex.ViewModels.UninstalledAppVM>(
                System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(_leftovers))));
            Assert.Equal(name, app.Name);
            Assert.Equal("1.0", app.Version);
            var left = Assert.Single(app.FilesLeft);
            Assert.Equal(folder, left.FolderName);
            Assert.Equal(2, left.FileCount);
            Assert.True(left.ShouldFix);
        }

        [Fact]
        public void RemovedApp_WithNoUserHoldingTheProductKey_IsStillHandedToThePopup()
        {
            Registry.Users.DeleteSubKeyTree(_hive);
            string folder = TestData.NewFolder();
            File.WriteAllText(Path.Combine(folder, "tool.exe"), "left behind");
            var svc = ServiceWith("Test Tool " + _id, folder);
            Registry.CurrentUser.DeleteSubKeyTree(_uninstall);

            Tick(svc);

            Assert.True(File.Exists(_leftovers));
        }

        [Fact]
        public void Licence_IsAskedForTheCodeInTheSignedInUsersKey_AndTheStandInRefuses()
        {
            string code = "TEST-" + _id;
            var old = (string[])Constants.REG_BASE_URLs.Clone();
            using (new TestProductKey())
            using (var server = StandIn.Start(TestData.NewFolder()))
            {
                for (int i = 0; i < old.Length; i++) Constants.REG_BASE_URLs[i] = server.BaseAddress + "fennolin/";
                try
                {
                    using (var k = Registry.Users.CreateSubKey(_hive + @"\" + Constants.REGISTRY_MAIN_KEY)) k.SetValue(Services.SubscriptionUtils.ActivationCodeValue, code);
                    Assert.False(new SydeFen.FennoLinUninstaller().IsLicensed());
                    Assert.Contains(server.Requests, r => r.StartsWith("/fennolin/auth.php?action=check&code=" + code));
                }
                finally { old.CopyTo(Constants.REG_BASE_URLs, 0); }
            }
        }

        [Fact]
        public void RemovedApp_OnTheBlacklist_IsIgnored()
        {
            string folder = TestData.NewFolder();
            File.WriteAllText(Path.Combine(folder, "opera.exe"), "left behind");
            var svc = ServiceWith("Opera Test " + _id, folder);
            Registry.CurrentUser.DeleteSubKeyTree(_uninstall);

            Tick(svc);

            Assert.False(File.Exists(_leftovers));
            Assert.Single(svc.installedApps);
        }
    }
}
