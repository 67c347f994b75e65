using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Services.RegistryBackup;
using Services.Rescue;
using Services.SecurityExtras;
using Services.TrustRating;
using Xunit;

namespace DraleRel.Tests
{
    /* The Secure screen's extras: notification permissions, camera and microphone use, saved passwords, and registry backups undone from the Rescue Center. */
    [Collection("ProductRegistry")]
    public class SecurityExtrasTests
    {
        static string ChromeProfile(string local)
        {
            var profile = Path.Combine(local, Services.Browsers.BrowserCatalog.Get("chrome").DataFolder, "Default");
            Directory.CreateDirectory(profile);
            File.WriteAllText(Path.Combine(profile, "Preferences"), "{}");
            return profile;
        }

        [Fact]
        public void ANotificationSpamSiteIsRemovedAndTheRemovalUndone()
        {
            string local = TestData.NewFolder(), profile = ChromeProfile(local), prefs = Path.Combine(profile, "Preferences");
            File.WriteAllText(prefs, @"{""profile"":{""content_settings"":{""exceptions"":{""notifications"":{
                ""https://captcha-verify-robot.top:443,*"":{""setting"":1},
                ""https://mail.google.com:443,*"":{""setting"":1},
                ""https://weather-today.net:443,*"":{""setting"":2}}}}}}");
            var svc = new NotificationSpam();

            var sites = svc.Read(local, local, false);
            Assert.Equal(new[] { "Spam", "Looks fine", "Unknown" }, sites.Select(s => s.Rating));
            Assert.Equal(new[] { "allow", "allow", "block" }, sites.Select(s => s.Kind));

            var rescue = new RescueCenter(TestData.NewFolder());
            string why = null;
            Assert.True(svc.Remove(sites[0], rescue, ref why));
            Assert.Null(why);
            Assert.Equal(new[] { "mail.google.com", "weather-today.net" }, svc.Read(local, local, false).Select(s => s.Domain));

            Assert.Empty(rescue.Undo(rescue.List().Single().Id));
            Assert.Equal(3, svc.Read(local, local, false).Count);
        }

        [Fact]
        public void ABrokenPreferencesFileGivesNoSitesAndARemovalThatSaysWhy()
        {
            string local = TestData.NewFolder(), profile = ChromeProfile(local);
            File.WriteAllText(Path.Combine(profile, "Preferences"), "{ not json");
            var svc = new NotificationSpam();
            Assert.Empty(svc.Read(local, local, false));

            string why = null;
            var site = new NotificationSite { Browser = "Chrome", Profile = profile, Origin = "https://a.top:443,*", Domain = "a.top" };
            Assert.False(svc.Remove(site, new RescueCenter(TestData.NewFolder()), ref why));
            Assert.StartsWith("a.top could not be removed", why);
        }

        [Fact]
        public void BlockingTheCameraDeniesTheAppAndIsUndone()
        {
            string root = @"Software\DraleRelTests\" + Guid.NewGuid().ToString("N");
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(root + @"\webcam\NonPackaged\C:#Tools#spy.exe"))
                {
                    k.SetValue("Value", "Allow");
                    k.SetValue("LastUsedTimeStart", new DateTime(2026, 12, 18, 8, 0, 0, DateTimeKind.Utc).ToFileTimeUtc(), RegistryValueKind.QWord);
                    k.SetValue("LastUsedTimeStop", 0L, RegistryValueKind.QWord);
                }
                using (var k = Registry.CurrentUser.CreateSubKey(root + @"\microphone\Microsoft.Teams_8wekyb3d8bbwe"))
                    k.SetValue("Value", "Deny");
                var cam = new CameraMic { Root = root, Trust = _ => TrustLevel.Suspicious };

                var uses = cam.Read();
                var spy = uses.Single(u => u.Device == "Camera");
                // The emulated registry of Mono keeps key names in lower case.
                Assert.Equal(@"C:\Tools\spy.exe", spy.App, ignoreCase: true);
                Assert.True(spy.InUse);
                Assert.Equal(new DateTime(2026, 12, 18, 8, 0, 0, DateTimeKind.Utc), spy.LastStart);
                var teams = uses.Single(u => u.Device == "Microphone");
                Assert.True(teams.Packaged);
                Assert.Equal("Deny", teams.Consent);

                var rescue = new RescueCenter(TestData.NewFolder());
                cam.Block(spy, rescue);
                Assert.Equal("Deny", cam.Read().Single(u => u.Device == "Camera").Consent);
                Assert.Empty(rescue.Undo(rescue.List().Single().Id));
                Assert.Equal("Allow", cam.Read().Single(u => u.Device == "Camera").Consent);
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(root, false); }
        }

        [Fact]
        public void OnlyLiveUsesByProgramsNotKnownSafeAreUnknown()
        {
            Func<string, TrustLevel, bool, DeviceUse> use = (app, trust, live) => new DeviceUse { App = app, Trust = trust, InUse = live, Consent = "Allow" };
            var uses = new List<DeviceUse>
            {
                use("a.exe", TrustLevel.Unknown, true), use("b.exe", TrustLevel.Signed, true), use("c.exe", TrustLevel.Suspicious, false),
                use("d.exe", TrustLevel.Suspicious, true),
            };
            uses.Add(new DeviceUse { App = "Store.App_x", Packaged = true, InUse = true });
            uses.Add(new DeviceUse { App = "e.exe", InUse = true, Consent = "Deny" });
            Assert.Equal(new[] { "a.exe", "d.exe" }, new CameraMic().UnknownInUse(uses).Select(u => u.App));
        }

        [Fact]
        public void SavedPasswordsAreCountedPerBrowser()
        {
            string local = TestData.NewFolder(), profile = ChromeProfile(local);
            using (var conn = new SQLiteConnection("Data Source=" + Path.Combine(profile, "Login Data") + "; Version=3;"))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(@"CREATE TABLE logins (origin_url TEXT, blacklisted_by_user INTEGER);
                    INSERT INTO logins VALUES ('https://www.paypal.com/signin', 0), ('https://amazon.com/', 0), ('https://never.example/', 1);", conn))
                    cmd.ExecuteNonQuery();
            }
            SQLiteConnection.ClearAllPools();
            var firefox = Path.Combine(local, Services.Browsers.BrowserCatalog.Get("firefox").DataFolder, "x.default");
            Directory.CreateDirectory(firefox);
            File.WriteAllText(Path.Combine(firefox, "prefs.js"), "");
            File.WriteAllText(Path.Combine(firefox, "logins.json"), "{\"logins\":[{\"hostname\":\"https://mail.example\"}]}");

            var all = AccountProtection.Read(local, local);
            var chrome = all.Single(b => b.Browser == "Chrome");
            Assert.Equal(2, chrome.SavedPasswords);
            Assert.Equal(new[] { "amazon.com", "www.paypal.com" }, chrome.PasswordSites);
            Assert.Equal(1, all.Single(b => b.Browser == "Firefox").SavedPasswords);
            Assert.Equal(0, all.Single(b => b.Browser == "Edge").SavedPasswords);
        }

        [Fact]
        public void ThreatNamesAndProgramsAreRecognised()
        {
            Assert.True(AccountProtection.IsPasswordStealer("Trojan.RedLine.Gen"));
            Assert.False(AccountProtection.IsPasswordStealer("Adware.Toolbar"));
            Assert.True(Stalkerware.IsMonitoring("Monitor.Refog"));
            Assert.False(Stalkerware.IsMonitoring(null));
            Assert.Equal("AnyDesk", RemoteAccessWatch.Match(@"C:\Users\ann\Downloads\AnyDesk.exe").Name);
            Assert.Null(RemoteAccessWatch.Match(@"C:\Windows\notepad.exe"));
        }

        [Fact]
        public void ARegistryBackupIsListedInTheRescueCenterAndWrittenBack()
        {
            string key = @"Software\DraleRelTests\" + Guid.NewGuid().ToString("N"), folder = TestData.NewFolder();
            try
            {
                File.WriteAllLines(Path.Combine(folder, "before-fix.reg"), new[]
                {
                    "Windows Registry Editor Version 5.00", "", @"[HKEY_CURRENT_USER\" + key + "]", "\"Setting\"=\"old\""
                });
                var rescue = new RescueCenter(TestData.NewFolder()) { Legacy = () => RegistryBackupService.AsRescueEntries(null, folder, null) };

                var entry = rescue.List().Single();
                Assert.Equal("regbackup-before-fix.reg", entry.Id);
                Assert.Equal("Registry backup before-fix", entry.DisplayTitle);
                Assert.Empty(rescue.Undo(entry.Id));
                using (var k = Registry.CurrentUser.OpenSubKey(key)) Assert.Equal("old", k.GetValue("Setting"));
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(key, false); }
        }
    }
}
