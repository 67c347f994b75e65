using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Services;
using Services.QuickCheck;
using Xunit;

namespace DraleRel.Tests
{
    /* The optimization lines computed from a planted registry copy, a tweak applied and put back, and the quick check's steps under a manual selection. */
    public class OptimizationTests
    {
        static void Planted(Action<string> test)
        {
            var keyPath = @"Software\DraleRelTests\" + Guid.NewGuid().ToString("N");
            var was = OptionalTweaks.Registry;
            OptionalTweaks.Registry = new RealRegistry(keyPath);
            try { test(keyPath); }
            finally { OptionalTweaks.Registry = was; Registry.CurrentUser.DeleteSubKeyTree(keyPath, false); }
        }

        [Fact]
        public void OptimizationLinesSayWhatWouldChange()
        {
            Planted(keyPath =>
            {
                var reg = OptionalTweaks.Registry;
                reg.SetValue("HKCU", @"Control Panel\Desktop", "MenuShowDelay", "400", RegistryValueKind.String);
                reg.SetValue("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "Hidden", 1, RegistryValueKind.DWord);
                reg.SetValue("HKCU", @"Software\Microsoft\Windows\CurrentVersion\BackgroundAccessApplications\Microsoft.WindowsMaps_8wekyb3d8bbwe", "Disabled", 0, RegistryValueKind.DWord);

                var lines = SystemOptimization.All().SelectMany(ScreenChanges.Lines).ToDictionary(l => l.Key, StringComparer.OrdinalIgnoreCase);   // Mono lower-cases key names
                Assert.True(lines["menudelay"].Effective);
                Assert.Equal("400", lines["menudelay"].Was);
                Assert.False(lines["showhidden"].Effective);
                Assert.True(lines["bg:Microsoft.WindowsMaps_8wekyb3d8bbwe"].Effective);
                Assert.Null(lines["disablenotify"].Was);
                Assert.True(lines["backup"].IsAction);
                Assert.False(lines["menudelay"].IsAction);
            });
        }

        [Fact]
        public void TweakAppliedAndPutBack()
        {
            Planted(keyPath =>
            {
                OptionalTweaks.Registry.SetValue("HKCU", @"Control Panel\Desktop", "MenuShowDelay", "400", RegistryValueKind.String);
                var line = ScreenChanges.Lines(SystemOptimization.All().First(o => o.Settings.Any(s => s.Key == "menudelay"))).First(l => l.Key == "menudelay");
                line.Remove();
                Assert.True(OptionalTweaks.Is("menudelay"));
                Assert.Equal("100", OptionalTweaks.Registry.GetValue("HKCU", @"Control Panel\Desktop", "MenuShowDelay"));
                Assert.True(OptionalTweaks.Apply(line.Key, line.Was));
                Assert.False(OptionalTweaks.Is("menudelay"));
                Assert.Equal("400", OptionalTweaks.Registry.GetValue("HKCU", @"Control Panel\Desktop", "MenuShowDelay"));

                // A value that was missing is deleted again; an unknown key or an action changes nothing.
                Assert.True(OptionalTweaks.Apply("disablenotify", 0));
                Assert.True(OptionalTweaks.Is("disablenotify"));
                Assert.True(OptionalTweaks.Apply("disablenotify", null));
                Assert.Null(OptionalTweaks.Registry.GetValue("HKCU", @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SubscribedContent-338389Enabled"));
                Assert.False(OptionalTweaks.Apply("nosuchtweak", 1));
                Assert.False(OptionalTweaks.Apply("backup", 1));
            });
        }

        [Fact]
        public void ManualSelectionKeepsQuickCheckStepsOfUnpickedChecksOut()
        {
            var picked = new HashSet<string> { "junk" };
            var places = ScanLocations.QuickPlaces(s => picked.Contains(s) || ScanLocations.StepCat(s) == null);
            Assert.Contains(@"%LOCALAPPDATA%\Temp", places);
            Assert.Contains(@"%APPDATA%", places);
            Assert.DoesNotContain(@"%APPDATA%\Microsoft\Windows\Start Menu\Programs\Startup", places);
            Assert.Equal(ScanLocations.Quick.Length, ScanLocations.QuickPlaces(null).Count);
            Assert.Equal(12, ScanLocations.Quick.Length);
        }
    }
}
