using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Services;
using Services.AntiTracking;
using Services.Browsers;
using Services.Footprints;
using Services.NetworkSettings;
using Services.Persistence;
using Services.Rescue;
using Services.TrustRating;
using Services.WindowsCleanup;
using Xunit;

namespace DraleRel.Tests
{
    /* Windows cleanup, footprints, browser hijacks and network settings, each on a layout planted in a temporary folder or test key. */
    public class PrivacyAndCleanupTests
    {
        static void Plant(string path, int bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[bytes]);
        }

        [Fact]
        public void WindowsCleanupFindsPreviousInstallAndDeliveryCacheAndCleansThem()
        {
            var drive = TestData.NewFolder();
            var windows = Path.Combine(drive, "Windows");
            Plant(Path.Combine(drive, "Windows.old", "Windows", "System32", "old.dll"), 3000);
            Plant(Path.Combine(drive, "Windows.old", "Users", "a.txt"), 1000);
            Plant(Path.Combine(windows, "SoftwareDistribution", "DeliveryOptimization", "cache", "piece.bin"), 500);
            var svc = new WindowsCleanupService(drive, windows);

            var items = svc.Scan(CancellationToken.None);

            var old = items.Single(i => i.Handler == WindowsCleanupService.PreviousInstallations);
            var cache = items.Single(i => i.Handler == WindowsCleanupService.DeliveryOptimization);
            Assert.Equal(4000, old.Bytes);
            Assert.Equal(500, cache.Bytes);
            // Just made, so Windows could still go back: Windows.old starts unticked.
            Assert.False(old.DefaultOn);
            Assert.True(cache.DefaultOn);

            var results = svc.CleanChecked(new List<WindowsCleanupItem> { old, cache });
            Assert.Equal(new long[] { 4000, 500 }, results.Select(r => r.Freed));
            Assert.False(Directory.Exists(Path.Combine(drive, "Windows.old")));
            Assert.True(Directory.Exists(Path.Combine(windows, "SoftwareDistribution", "DeliveryOptimization")));
            Assert.Empty(svc.Scan(CancellationToken.None));
        }

        [Fact]
        public void FootprintsAreFoundOnlyTogetherAndRemovedIntoTheRescueCenter()
        {
            var root = TestData.NewFolder();
            var key = @"HKEY_CURRENT_USER\Software\DraleRelTests\" + Guid.NewGuid().ToString("N");
            var startupFile = Path.Combine(root, "Startup", "toolbar.lnk");
            Plant(Path.Combine(root, "BadToolbar", "bin", "tb.exe"), 10);
            Plant(startupFile, 5);
            var run = new PersistenceItem { Name = "toolbar.lnk", Category = "startup folder", Location = startupFile, Command = startupFile };
            var task = new PersistenceItem { Name = "BadToolbar updater", Category = "task", Location = @"\BadToolbar" };
            var rule = new FootprintRule { ThreatName = "Bad Toolbar", Folders = { "BadToolbar" }, RegistryKeys = { key + @"\BadToolbar" }, Startup = { "toolbar" } };
            var lone = new FootprintRule { ThreatName = "Lone", Folders = { "Startup" } };
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(key.Substring(18) + @"\BadToolbar\Settings")) k.SetValue("Home", "http://bad.example/");

                var inputs = new FootprintInputs { Rules = { rule, lone }, Roots = { root }, Persistence = () => new List<PersistenceItem> { run, task } };
                var d = new FootprintEngine().Scan(inputs).Single();

                Assert.Equal("Bad Toolbar", d.ThreatName);
                Assert.Equal(new[] { "folder", "registry", "startup", "startup" }, d.Hits.Select(h => h.Kind));
                Assert.Same(run, d.Hits[2].Item);

                var rescueRoot = TestData.NewFolder();
                var r = new FootprintRemover().Remove(d, new RescueCenter(rescueRoot));

                Assert.True(r.Done);
                Assert.Equal(3, r.Removed);
                Assert.Equal(1, r.Skipped);
                Assert.False(Directory.Exists(Path.Combine(root, "BadToolbar")));
                Assert.False(File.Exists(startupFile));
                using (var k = Registry.CurrentUser.OpenSubKey(key.Substring(18) + @"\BadToolbar")) Assert.Null(k);

                var center = new RescueCenter(rescueRoot);
                Assert.Empty(center.Undo(center.List().Single().Id));
                Assert.True(File.Exists(Path.Combine(root, "BadToolbar", "bin", "tb.exe")));
                using (var k = Registry.CurrentUser.OpenSubKey(key.Substring(18) + @"\BadToolbar\Settings")) Assert.Equal("http://bad.example/", k.GetValue("Home"));
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(key.Substring(18), false); }
        }

        [Fact]
        public void HijackedChromiumSearchAndGeckoHomepageAreFoundAndPutBack()
        {
            var chromeProfile = Path.Combine(TestData.NewFolder(), "Default");
            Directory.CreateDirectory(chromeProfile);
            File.WriteAllText(Path.Combine(chromeProfile, "Preferences"),
                "{\"homepage\":\"https://www.google.com/\",\"homepage_is_newtabpage\":false," +
                "\"default_search_provider_data\":{\"template_url_data\":{\"url\":\"https://search.conduit.example/?q={searchTerms}\"}}}");
            var geckoProfile = TestData.NewFolder();
            File.WriteAllText(Path.Combine(geckoProfile, "prefs.js"),
                "user_pref(\"browser.startup.homepage\", \"http://www.mystartsearch.example/\");\nuser_pref(\"other.pref\", \"x\");\n");
            var svc = new BrowserHijackService();

            var chrome = svc.ScanProfile(BrowserCatalog.Get("chrome"), chromeProfile).Single();
            var firefox = svc.ScanProfile(BrowserCatalog.Get("firefox"), geckoProfile).Single();

            Assert.Equal(BrowserHijackService.SearchEngine, chrome.Setting);
            Assert.Equal("Default", chrome.Profile);
            Assert.Equal(BrowserHijackService.Homepage, firefox.Setting);

            var rescueRoot = TestData.NewFolder();
            Assert.True(svc.Fix(chrome, new RescueCenter(rescueRoot)).Done);
            Assert.True(svc.Fix(firefox, new RescueCenter(rescueRoot)).Done);

            var prefs = JObject.Parse(File.ReadAllText(Path.Combine(chromeProfile, "Preferences")));
            Assert.Null(prefs["default_search_provider_data"]);
            Assert.Equal("https://www.google.com/", (string)prefs["homepage"]);
            Assert.Equal(new[] { "user_pref(\"other.pref\", \"x\");" }, File.ReadAllLines(Path.Combine(geckoProfile, "prefs.js")));
            Assert.Empty(svc.ScanProfile(BrowserCatalog.Get("chrome"), chromeProfile));
            Assert.Equal(2, new RescueCenter(rescueRoot).List().Count);
        }

        [Theory]
        [InlineData("https://www.google.com/search?q={searchTerms}", false)]
        [InlineData("https://search.brave.com/search?q=x", false)]
        [InlineData("https://my-search.example/results?q=x", true)]
        [InlineData("http://home.babylon.example/", true)]
        [InlineData("chrome://newtab", false)]
        public void HijackRuleTakesHijackerHostsAndUnknownSearchPages(string url, bool hijacked)
        {
            Assert.Equal(hijacked, BrowserHijackService.IsHijacked(url));
        }

        [Fact]
        public void NetworkCheckRatesDnsAndHostsAndFixesThem()
        {
            var key = @"HKEY_CURRENT_USER\Software\DraleRelTests\" + Guid.NewGuid().ToString("N");
            var hosts = Path.Combine(TestData.NewFolder(), "hosts");
            File.WriteAllLines(hosts, new[] { "# comment", "127.0.0.1 localhost", "0.0.0.0 ads.example", "203.0.113.9 www.paypal.com", "198.51.100.7 intranet.example" });
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(key.Substring(18) + @"\Interfaces\{home}")) k.SetValue("NameServer", "192.168.1.1");
                using (var k = Registry.CurrentUser.CreateSubKey(key.Substring(18) + @"\Interfaces\{wifi}")) k.SetValue("NameServer", "203.0.113.53,8.8.8.8");
                using (var k = Registry.CurrentUser.CreateSubKey(key.Substring(18) + @"\Internet")) { k.SetValue("ProxyEnable", 1); k.SetValue("ProxyServer", "proxy.example:8080"); }
                var check = new NetworkSettingsCheck { HostsPath = hosts, InterfacesKey = key + @"\Interfaces", InternetSettingsKey = key + @"\Internet" };

                var found = check.Scan();

                Assert.Equal(new[] { "proxy", "dns", "dns", "hosts", "hosts" }, found.Select(f => f.Area));
                Assert.Equal(new[] { TrustLevel.Unknown, TrustLevel.Safe, TrustLevel.Dangerous, TrustLevel.Dangerous, TrustLevel.Unknown }, found.Select(f => f.Trust).ToArray());

                var rescue = new RescueCenter(TestData.NewFolder());
                Assert.True(check.FixChecked(found[2], rescue).Done);
                Assert.True(check.FixChecked(found[3], rescue).Done);
                Assert.False(check.FixChecked(found[3], rescue).Done);

                Assert.DoesNotContain("203.0.113.9 www.paypal.com", File.ReadAllLines(hosts));
                Assert.Equal(new[] { "proxy", "dns", "hosts" }, check.Scan().Select(f => f.Area));
                var dnsEntry = rescue.List().Single(e => e.Steps[0].Kind == "registry");
                Assert.Empty(rescue.Undo(dnsEntry.Id));
                using (var k = Registry.CurrentUser.OpenSubKey(key.Substring(18) + @"\Interfaces\{wifi}")) Assert.Equal("203.0.113.53,8.8.8.8", k.GetValue("NameServer"));
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(key.Substring(18), false); }
        }

        [Fact]
        public void AntiTrackingTurnsOnOnlyInstalledBrowsersAndTheLockPutsBackWhatWasTurnedOff()
        {
            var key = @"HKEY_CURRENT_USER\Software\DraleRelTests\" + Guid.NewGuid().ToString("N");
            var svc = new AntiTrackingService { KeyPrefix = key, LockFile = Path.Combine(TestData.NewFolder(), "lock.json"),
                InstalledBrowsers = () => new List<string> { "chrome" }, Rescue = new RescueCenter(TestData.NewFolder()) };
            try
            {
                var before = svc.GetStates();
                Assert.False(before.Single(p => p.Def.Id == "fingerprint").Applies);
                Assert.Equal("Chrome", before.Single(p => p.Def.Id == "cookies").Where);
                Assert.DoesNotContain(before, p => p.On);

                svc.TurnAllOn();
                Assert.All(svc.GetStates().Where(p => p.Applies), p => Assert.True(p.On));
                using (var k = Registry.CurrentUser.OpenSubKey(key.Substring(18) + @"\HKCU\SOFTWARE\Policies\Google\Chrome"))
                    Assert.Equal(1, k.GetValue("BlockThirdPartyCookies"));
                using (var k = Registry.CurrentUser.OpenSubKey(key.Substring(18) + @"\HKCU\SOFTWARE\Policies\Microsoft\Edge")) Assert.Null(k);

                svc.Lock(true);
                // Another program turns two protections off; the lock turns them back on and counts them.
                svc.Set(new[] { "adid", "cookies" }, false, null);
                using (var k = Registry.CurrentUser.OpenSubKey(key.Substring(18) + @"\HKCU\Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo"))
                    Assert.Equal(1, k.GetValue("Enabled"));
                svc.EnforceLock();
                Assert.All(svc.GetStates().Where(p => p.Applies), p => Assert.True(p.On));
                Assert.Equal(2, svc.ChangedBackThisMonth());

                svc.Lock(false);
                svc.Set(new[] { "adid" }, false, null);
                svc.EnforceLock();
                Assert.False(svc.GetStates().Single(p => p.Def.Id == "adid").On);
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(key.Substring(18), false); }
        }
    }
}
