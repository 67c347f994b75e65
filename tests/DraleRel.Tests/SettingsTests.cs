using System;
using Autofac;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;
using Services;
using Services.Definitions;
using Services.Settings;
using Xunit;

namespace DraleRel.Tests
{
    /* Points the product's registry key at a test key of its own, and deletes it afterwards. */
    sealed class TestProductKey : IDisposable
    {
        public readonly string Path = @"Software\DraleRelTests\" + Guid.NewGuid().ToString("N");

        public TestProductKey() { ProductKey.KeyPath = Path; }

        public void Dispose()
        {
            ProductKey.KeyPath = Constants.REGISTRY_MAIN_KEY;
            Registry.CurrentUser.DeleteSubKeyTree(Path, false);
        }
    }

    [Collection("ProductRegistry")]
    public class SettingsTests
    {
        [Fact]
        public void SavedSettingsAreReadBackByANewInstance()
        {
            using (new TestProductKey())
            {
                var settings = new ApplicationSettings();
                Assert.True(settings.IsUninsatllAppPopupEnabled);
                settings.IsScanSchedulingEnabled = true;
                settings.AutoScanDaysInterval = 14;
                settings.AutoScanStartDate = new DateTime(2026, 5, 4);
                settings.SmartScanCleanSize = 1.5;
                settings.MonitoringAction = MonitoringAction.CleanLeftOvers;
                settings.FileDeleteOption = ShredType.Overwrite7;
                settings.IgnoredKeys = new List<string> { @"HKCU\Software\A", @"HKCU\Software\B" };
                settings.IsUninsatllAppPopupEnabled = false;
                Assert.Null(ProductKey.Read("EnableScheduling"));
                Assert.True(settings.Save().Result);

                var again = new ApplicationSettings();
                Assert.True(again.IsScanSchedulingEnabled);
                Assert.Equal(14, again.AutoScanDaysInterval);
                Assert.Equal(new DateTime(2026, 5, 4), again.AutoScanStartDate);
                Assert.Equal(1.5, again.SmartScanCleanSize);
                Assert.Equal(MonitoringAction.CleanLeftOvers, again.MonitoringAction);
                Assert.Equal(ShredType.Overwrite7, again.FileDeleteOption);
                Assert.Equal(new[] { @"HKCU\Software\A", @"HKCU\Software\B" }, again.IgnoredKeys);
                // The service reads these flags as "1" / "0" and the leftovers action by name.
                Assert.Equal("0", ProductKey.Read("IsUninsatllAppPopupEnabled"));
                Assert.Equal("1", ProductKey.Read("EnableScheduling"));
                Assert.Equal("CleanLeftOvers", ProductKey.Read("MonitoringAction"));
            }
        }

        [Fact]
        public void UnreadableValuesFallBackToDefaults()
        {
            using (new TestProductKey())
            {
                ProductKey.Write("AutoScanDaysInterval", "seven");
                ProductKey.Write("MonitoringAction", "Explode");
                ProductKey.Write("IsAutoRunOnStartup", "maybe");
                var settings = new ApplicationSettings();
                Assert.Equal(7, settings.AutoScanDaysInterval);
                Assert.Equal(MonitoringAction.ShowIncompleteUninstallNotification, settings.MonitoringAction);
                Assert.True(settings.IsAutoRunOnStartup);
            }
        }

        [Fact]
        public void NotifySwitchIsSavedByItsCardId()
        {
            using (new TestProductKey())
            {
                Assert.True(NotifySettings.Load().Offers);
                Assert.True(NotifySettings.Load().Save("Settings_notifyOffers", false));
                var loaded = NotifySettings.Load();
                Assert.False(loaded.OffersAlert);
                Assert.True(loaded.Problems);
            }
        }

        [Fact]
        public void ScheduleModeAndActionRules()
        {
            Assert.Equal("custom", ScheduleDefaults.Decide("custom", false, false));
            Assert.Null(ScheduleDefaults.Decide(null, false, true));
            Assert.Equal("custom", ScheduleDefaults.Decide(null, true, true));
            Assert.Equal("auto", ScheduleDefaults.Decide(null, true, false));

            Assert.Equal(2, ScheduleDefaults.IndexForAction(ScheduleDefaults.Notify));
            Assert.Equal(0, ScheduleDefaults.IndexForAction(9));
            Assert.Equal(ScheduleDefaults.RemoveAll, ScheduleDefaults.ActionForIndex(-1));
        }

        [Fact]
        public void ScheduleTimesAndChoices()
        {
            Assert.Equal(0, ScheduleChoices.ToMinutes(12, 0, "AM"));
            Assert.Equal(13 * 60 + 15, ScheduleChoices.ToMinutes(1, 15, "PM"));
            Assert.Equal(Tuple.Create(12, 30, "PM"), ScheduleChoices.FromMinutes(12 * 60 + 30));

            var times = ScheduleChoices.TimeChoices(605, CultureInfo.InvariantCulture);
            Assert.Equal(49, times.Count);
            Assert.Contains(times, c => c.Value == 605);

            var today = new DateTime(2026, 6, 10);
            Assert.Equal(today, ScheduleChoices.StartFor(today, today.AddDays(-3)));
            Assert.Equal(8, ScheduleChoices.StartChoices(today, today.AddDays(20), CultureInfo.InvariantCulture).Count);
            Assert.Equal(new[] { 1, 2, 3, 5, 7, 14, 30 }, ScheduleChoices.IntervalChoices(5).Select(c => c.Value));
            Assert.False(ScheduleChoices.RunsAfterStartup(ScheduleChoices.MissedAction(false)));
            Assert.True(ScheduleChoices.RunsAfterStartup(0));
        }

        [Fact]
        public void ProDefaultsApplyOncePerLicence()
        {
            string id = ProDefaults.LicenseId("abcd-efgh jklm");
            Assert.Equal(id, ProDefaults.LicenseId("ABCDEFGHJKLM"));
            Assert.Null(ProDefaults.LicenseId("  "));
            Assert.True(ProDefaults.Decide(id, id, null, false, null, true, null).Skip);
            Assert.True(ProDefaults.Decide(null, null, null, false, null, true, null).Skip);

            var fresh = ProDefaults.Decide(null, id, null, false, null, true, null);
            Assert.False(fresh.Skip);
            Assert.Equal("auto", fresh.ScheduleMode);
            Assert.True(fresh.TurnOnBlocker);
            Assert.False(fresh.KeepAutoUpdateOff);

            var own = ProDefaults.Decide("other", id, null, true, false, true, "0");
            Assert.Equal("custom", own.ScheduleMode);
            Assert.False(own.TurnOnBlocker);
            Assert.True(own.KeepAutoUpdateOff);

            Assert.True(ProDefaults.MarkExistingInstall(null, true));
            Assert.False(ProDefaults.MarkExistingInstall(id, true));
        }
    }
}

namespace DraleRel.Tests
{
    public class FeatureFlagsTests
    {
        [Fact]
        public void StoredFlagListTurnsNamedFeaturesOffAndSurvivesAFailedRefresh()
        {
            var file = FeatureFlags.CacheFile;
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            try
            {
                System.IO.File.WriteAllText(file, "{\"scan\":false,\"blocker\":true}");
                Assert.False(FeatureFlags.IsOn("scan"));
                Assert.True(FeatureFlags.IsOn("blocker"));
                Assert.True(FeatureFlags.IsOn("drivers"));

                bool changed = false;
                Action onChange = () => changed = true;
                FeatureFlags.Changed += onChange;
                FeatureFlags.Refresh();
                FeatureFlags.Changed -= onChange;
                Assert.False(changed);
                Assert.False(FeatureFlags.IsOn("scan"));

                System.IO.File.WriteAllText(file, "not json at all");
                Assert.True(FeatureFlags.IsOn("scan"));
                Assert.Equal("Ransomware Shield", FeatureFlags.NameOf("ransomware"));
                Assert.Equal("newthing", FeatureFlags.NameOf("newthing"));
            }
            finally { System.IO.File.Delete(file); }
        }
    }
}

namespace DraleRel.Tests
{
    public class IgnoredProgramsTests
    {
        [Fact]
        public void ProgramsAreAddedReplacedMatchedAndRemoved()
        {
            try
            {
                Services.Reporsitories.IgnoredPrograms.Add("app-1", "Photo Tool", false, "2.1");
                Services.Reporsitories.IgnoredPrograms.Add("app-1", "Photo Tool", true, null);
                Services.Reporsitories.IgnoredPrograms.Add("app-2", "Zip Maker", false, "9.0");

                var entries = Services.Reporsitories.IgnoredPrograms.Load();
                Assert.Equal(new[] { "Never update", "Skip version 9.0 only" }, entries.Select(e => e.Description));
                var names = Services.Reporsitories.IgnoredPrograms.Names();
                Assert.True(Services.Reporsitories.IgnoredPrograms.MatchesName(names, " photo tool "));
                Assert.False(Services.Reporsitories.IgnoredPrograms.MatchesName(names, "Photo"));

                Services.Reporsitories.IgnoredPrograms.Remove("app-1", "Photo Tool");
                Assert.Equal(new[] { "Zip Maker" }, Services.Reporsitories.IgnoredPrograms.Load().Select(e => e.Name));
            }
            finally { System.IO.File.Delete(Services.Reporsitories.IgnoredPrograms.FilePath); }
        }
    }
}

namespace DraleRel.Tests
{
    public class ModuleDefinitionTests
    {
        [Fact]
        public void ProgramContainerGetsSettingsAndRepositories()
        {
            // As the service and the updater build theirs: their own logger, then the module.
            var builder = new ContainerBuilder();
            builder.RegisterType<Services.Infrastructure.LoggerNoLog>().As<Services.Interfaces.ILog>().SingleInstance();
            ModuleDefinition.ConfigureContainerBuilder(builder);
            using (var container = builder.Build())
            {
                var settings = container.Resolve<Services.Interfaces.IApplicationSettings>();
                Assert.IsType<ApplicationSettings>(settings);
                Assert.Same(settings, container.Resolve<Services.Interfaces.IApplicationSettings>());
                Assert.NotNull(container.Resolve<Services.Reporsitories.Interfaces.ICleanHistroyRepository>());
                Assert.NotNull(container.Resolve<Services.Reporsitories.Interfaces.IScanHistoryRepository>());
            }
        }
    }
}

namespace DraleRel.Tests
{
    public class LegacyNamesTests
    {
        [Fact]
        public void OlderDataFolderMovesUnlessTheCurrentOneExists()
        {
            var root = TestData.NewFolder();
            Assert.False(LegacyNames.MoveToCurrent(root, "DraleRel"));
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(root, "Belvarex", "logs"));
            Assert.True(LegacyNames.MoveToCurrent(root, "DraleRel"));
            Assert.True(System.IO.Directory.Exists(System.IO.Path.Combine(root, "DraleRel", "logs")));
            Assert.Null(LegacyNames.FirstExistingFolder(root));
            // Once the current folder exists, an older one is left alone.
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(root, "Belvarex"));
            Assert.False(LegacyNames.MoveToCurrent(root, "DraleRel"));
            Assert.False(System.IO.Directory.Exists(System.IO.Path.Combine(root, "DraleRel", "Belvarex")));
        }
    }
}
