using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Services.BrowserExtensions;
using Services.Browsers;
using Services.Rescue;
using Xunit;

namespace DraleRel.Tests
{
    public class BrowserAndCleanupTests
    {
        public BrowserAndCleanupTests() { TestData.Isolate(); }

        static string ChromeProfile(string id, string name, int location)
        {
            var profile = Path.Combine(TestData.NewFolder(), "Default");
            var ver = Path.Combine(profile, "Extensions", id, "1.2_0");
            Directory.CreateDirectory(ver);
            File.WriteAllText(Path.Combine(ver, "manifest.json"),
                "{\"name\":\"" + name + "\",\"version\":\"1.2\",\"permissions\":[\"storage\",\"<all_urls>\"]}");
            File.WriteAllText(Path.Combine(profile, "Preferences"),
                "{\"extensions\":{\"settings\":{\"" + id + "\":{\"state\":1,\"location\":" + location + ",\"from_webstore\":true,\"install_time\":\"13300000000000000\"}}}}");
            return profile;
        }

        [Fact]
        public void ChromiumExtensionIsListedAndTurnedOffInItsProfile()
        {
            var chrome = BrowserCatalog.Get("chrome");
            var profile = ChromeProfile("abcdefgh", "Ad Helper", 1);

            var e = BrowserExtensionsService.ReadProfile(chrome, profile).Single();
            Assert.Equal("Ad Helper", e.Name);
            Assert.Equal("Chrome", e.Browser);
            Assert.True(e.Enabled);
            Assert.True(e.HasSpecialPermissions);
            Assert.NotNull(e.Installed);

            var rescueRoot = TestData.NewFolder();
            var rescue = new RescueCenter(rescueRoot);
            string err = new BrowserExtensionToggler { Rescue = rescue }.SetOff(e, true, out bool byPolicy);

            Assert.Null(err);
            Assert.False(byPolicy);
            var entry = JObject.Parse(File.ReadAllText(Path.Combine(profile, "Preferences")))["extensions"]["settings"]["abcdefgh"];
            Assert.Equal(0, (int)entry["state"]);
            Assert.Equal(1, (int)entry["disable_reasons"]);
            Assert.False(BrowserExtensionsService.ReadProfile(chrome, profile).Single().Enabled);
            Assert.Single(Directory.GetDirectories(rescueRoot));

            new BrowserExtensionToggler().SetOff(e, false, out byPolicy);
            Assert.True(BrowserExtensionsService.ReadProfile(chrome, profile).Single().Enabled);
        }

        [Fact]
        public void PolicyInstalledExtensionIsNotSwitchedAndComponentsAreSkipped()
        {
            var chrome = BrowserCatalog.Get("chrome");
            var profile = ChromeProfile("policyext", "Corp Tool", 9);
            var e = BrowserExtensionsService.ReadProfile(chrome, profile).Single();
            var before = File.ReadAllText(Path.Combine(profile, "Preferences"));

            Assert.True(e.ForcedByPolicy);
            Assert.NotNull(BrowserExtensionToggler.CantToggleReason(e, false));
            Assert.NotNull(new BrowserExtensionToggler().SetOff(e, true, out bool byPolicy));
            Assert.True(byPolicy);
            Assert.Equal(before, File.ReadAllText(Path.Combine(profile, "Preferences")));

            Assert.Empty(BrowserExtensionsService.ReadProfile(chrome, ChromeProfile("comp", "Built In", 5)));
        }

        [Fact]
        public void GeckoAddonIsListedAndRemovedFromItsProfile()
        {
            var firefox = BrowserCatalog.Get("firefox");
            var profile = TestData.NewFolder();
            var xpi = Path.Combine(profile, "extensions", "addon@x.xpi");
            Directory.CreateDirectory(Path.GetDirectoryName(xpi));
            File.WriteAllText(xpi, "zip");
            File.WriteAllText(Path.Combine(profile, "extensions.json"), new JObject(new JProperty("addons", new JArray(
                new JObject(new JProperty("id", "addon@x"), new JProperty("type", "extension"), new JProperty("location", "app-profile"),
                    new JProperty("active", false), new JProperty("path", xpi), new JProperty("signedState", 2),
                    new JProperty("defaultLocale", new JObject(new JProperty("name", "Tab Saver")))),
                new JObject(new JProperty("id", "theme@x"), new JProperty("type", "theme"), new JProperty("location", "app-profile"))))).ToString());

            var e = BrowserExtensionsService.ReadProfile(firefox, profile).Single();
            Assert.Equal("Tab Saver", e.Name);
            Assert.False(e.Enabled);

            var r = new BrowserExtensionRemover { Rescue = new RescueCenter(TestData.NewFolder()) }.Remove(e);
            Assert.True(r.Done);
            Assert.False(File.Exists(xpi));
            Assert.Empty(BrowserExtensionsService.ReadProfile(firefox, profile));
        }
    }
}
