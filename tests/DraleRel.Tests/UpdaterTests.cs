/* The updater's start (switch -> popup) and the popup rules, below the window. */
using System;
using EvlaNex;
using EvlaNex.Utils;
using Services;
using Services.Settings;
using Services.Utils;
using Xunit;

namespace DraleRel.Tests
{
    public class UpdaterTests
    {
        [Theory]
        [InlineData("--appuninstalled", "AppUinstalledPopup", "AppUinstalledPopupView")]
        [InlineData("--serviceinstalled --services e30=", "ServiceInstalledPopup", "ServiceInstalledPopupView")]
        [InlineData("--smartscan --smjunk 1.2GB --smtrackers 4", "SmartScanResult", "SmartScanResultView")]
        [InlineData("--showfreeweeklyscanreminder", "FreeWeeklyScanPopup", "FreeWeeklyScanPopupView")]
        [InlineData("--winback", "WinBackCard", "OfferCardView")]
        [InlineData("--discount spring25", "OfferCard", "OfferCardView")]
        [InlineData("--showexpiredreminder", "SubscriptionExpiredPopup", "SubscriptionExpiredPopupView")]
        [InlineData("--autoscanreminder", "AutoScanReminder", "AutoScanReminderView")]
        [InlineData("--showregisterreminder", "RegisterReminder", "ReminderView")]
        public void EachSwitchSelectsItsPopup(string args, string popupType, string view)
        {
            string type;
            Assert.Equal(view, StartupChoice.ChooseView(StartupChoice.ParseArgs(args.Split(' ')), out type));
            Assert.Equal(popupType, type);
        }

        [Fact]
        public void NoPopupSwitchLeavesTheChoiceToTheDatedPopups()
        {
            var p = StartupChoice.ParseArgs(new[] { "--autoupdate" });
            string type;
            Assert.True(p.AutoUpdateOption);
            Assert.Null(StartupChoice.ChooseView(p, out type));
            Assert.Null(StartupChoice.ChooseView(StartupChoice.ParseArgs(new string[0]), out type));
        }

        [Fact]
        public void AnUnknownSwitchDoesNotFailTheParse()
        {
            var p = StartupChoice.ParseArgs(new[] { "--nosuchswitch", "--appuninstalledcleaned", "--uninstsalledapp", "Foo", "--uninstsalledappleftovers", "12" });
            Assert.True(p.AppUninstalledCleanedPopup);
            Assert.Equal("Foo", p.UninstalledApp);
            Assert.Equal(12, p.UninstalledAppLeftovers);
        }

        [Fact]
        public void IssuesPopupsAreKnownToThePolicy()
        {
            Assert.Equal(PopupPolicy.Kind.Issues, PopupPolicy.KindOf("SmartScanResult"));
            Assert.Equal(PopupPolicy.Kind.Issues, PopupPolicy.KindOf("FreeWeeklyScanPopup"));
            Assert.Equal(PopupPolicy.Kind.NotAllowed, PopupPolicy.KindOf("smartscanresult"));
        }

        [Fact]
        public void APopupShownTodayHoldsBackTheNextUntilTomorrow()
        {
            var now = new DateTime(2026, 3, 5, 15, 0, 0);
            string reason;
            Assert.False(PopupPolicy.MayShow("SmartScanResult", now, () => false, "2026-03-05", out reason));
            Assert.Equal("a popup was already shown today", reason);
            Assert.False(PopupPolicy.MayShow("OfferCard", now, () => false, "2026-03-05", out reason));
            Assert.True(PopupPolicy.MayShow("SmartScanResult", now, () => false, "2026-03-04", out reason));
        }

        [Fact]
        public void ADueSaleOutranksTheIssuesPopupButNotTheExemptCards()
        {
            var now = new DateTime(2026, 3, 5);
            string reason;
            Assert.False(PopupPolicy.MayShow("FreeWeeklyScanPopup", now, () => true, null, out reason));
            Assert.Equal("a sale popup is due today (higher priority)", reason);
            Assert.True(PopupPolicy.MayShow("OfferCard", now, () => true, null, out reason));
            Assert.True(PopupPolicy.MayShow("WinBackCard", now, () => true, "2026-03-05", out reason));
            Assert.True(PopupPolicy.MayShow("FreeWeeklyScanPopup", now, () => { throw new InvalidOperationException(); }, null, out reason));
        }
    }
}

namespace DraleRel.Tests
{
    /* The sale priority of the popup rules with the licence state the updater reads. */
    [Collection("ProductRegistry")]
    public class UpdaterLicencePopupTests : IDisposable
    {
        readonly TestProductKey _key = new TestProductKey();
        readonly string _offers = OfferEngine.OffersFile, _shown = OfferEngine.ShownKey;
        readonly object _lastDay;

        public UpdaterLicencePopupTests()
        {
            OfferEngine.OffersFile = System.IO.Path.Combine(TestData.NewFolder(), "offers.json");
            OfferEngine.ShownKey = _key.Path;
            var day = DateTime.Today.ToString("yyyy-MM-dd");
            System.IO.File.WriteAllText(OfferEngine.OffersFile, "[{\"Id\":\"winter\",\"StartDate\":\"" + day + "\",\"EndDate\":\"" + day + "\"}]");
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\DraleRel"))
            {
                _lastDay = key.GetValue("PopupShownDay");
                key.DeleteValue("PopupShownDay", false);
            }
        }

        public void Dispose()
        {
            if (_lastDay != null)
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\DraleRel"))
                    key.SetValue("PopupShownDay", _lastDay);
            OfferEngine.OffersFile = _offers;
            OfferEngine.ShownKey = _shown;
            _key.Dispose();
        }

        [Fact]
        public void ADueSaleHoldsBackTheIssuesPopupUnlessTheLicenceHasExpired()
        {
            string reason;
            Assert.False(PopupPolicy.MayShow("FreeWeeklyScanPopup", out reason));
            Assert.Equal("a sale popup is due today (higher priority)", reason);

            ProductKey.Write(SubscriptionUtils.ActivationCodeValue, "ABCD-EFGH-JKLM-NPQR");
            ProductKey.Write(SubscriptionUtils.SerialExpiryDateValue, DateTime.Today.AddDays(-1).Ticks.ToString());
            Assert.True(PopupPolicy.MayShow("FreeWeeklyScanPopup", out reason));
        }
    }
}

namespace DraleRel.Tests
{
    using System.IO;
    using System.Linq;
    using EvlaNex.ViewModels;
    using Newtonsoft.Json;
    using Services.Definitions;
    using Services.Infrastructure;
    using Services.Models;
    using Services.Model.Uninstaller;
    using Services.Uninstaller;

    /* The popups' jobs below their windows: the leftovers clean, the offer the card shows, the
       reminders' cancel and the cleaned popup's own setting; settings under a test key. */
    [Collection("ProductRegistry")]
    public class UpdaterPopupJobTests : IDisposable
    {
        readonly TestProductKey _key = new TestProductKey();
        readonly string _offers = OfferEngine.OffersFile;

        public UpdaterPopupJobTests()
        {
            RegistryUtils.SettingsKey = _key.Path;
        }

        public void Dispose()
        {
            RegistryUtils.SettingsKey = Constants.REGISTRY_MAIN_KEY;
            OfferEngine.OffersFile = _offers;
            OfferPopupViewModel.CurrentOffer = null;
            _key.Dispose();
        }

        [Fact]
        public void TheCleanRemovesTheFolderOfEachLeftoverTheServiceWroteAndCountsWhatIsGone()
        {
            string folder = TestData.NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "data"));
            File.WriteAllText(Path.Combine(folder, "tool.exe"), "left behind");
            File.WriteAllText(Path.Combine(folder, "data", "a.ini"), "x=1");
            var fix = new UninstallerService(null).ScanUninstalledApp(new InstalledAppModel { Name = "Tool " + Guid.NewGuid().ToString("N"), InstallLocation = folder }).Single();
            // the leftovers as the service writes them: a mask with the folder, and one folder already gone
            var app = JsonConvert.DeserializeObject<UninstalledAppVM>(JsonConvert.SerializeObject(new
            {
                Name = "Tool",
                FilesLeft = new[]
                {
                    new FileErrorItem { FileName = fix.FileName, FolderName = fix.FolderName, ShouldFix = true },
                    new FileErrorItem { FileName = "*.*", FolderName = TestData.NewFolder() + "-gone", ShouldFix = true },
                }
            }));

            Assert.Equal("*.*", app.FilesLeft[0].FileName);
            Assert.Equal(2, app.RemoveFilesLeft(new FileErrorRepairUtils(null, null, null)));
            Assert.False(Directory.Exists(folder));
        }

        [Fact]
        public void TheCleanedPopupStartsOnlyWhileItsOwnSettingIsOn()
        {
            var p = StartupChoice.ParseArgs(new[] { "--appuninstalledcleaned", "--uninstsalledapp", "Foo" });
            string type;
            Assert.Equal("AppUninstalledCleanedPopupView", StartupChoice.ChooseView(p, out type));

            RegistryUtils.SetRegistrySettingValue("IsUninsatllAppCleanedPopupEnabled", false);
            Assert.Null(StartupChoice.ChooseView(p, out type));
            Assert.Equal("AppUninstalledCleanedPopup", type);
        }

        [Fact]
        public void TheDiscountSwitchShowsTheOfferItNamesElseTodaysElseNone()
        {
            OfferEngine.OffersFile = Path.Combine(TestData.NewFolder(), "offers.json");
            Assert.Null(StartupChoice.ChooseOffer("spring25"));

            var day = DateTime.Today.ToString("yyyy-MM-dd");
            File.WriteAllText(OfferEngine.OffersFile, "[{\"Id\":\"winter\",\"StartDate\":\"" + day + "\",\"EndDate\":\"" + day + "\"}," +
                "{\"Id\":\"spring25\",\"Title\":\"Spring sale\",\"Percent\":25,\"FirstYearPrice\":\"$29.99\",\"StartDate\":\"2099-03-20\",\"EndDate\":\"2099-03-27\"}]");
            Assert.Equal("winter", StartupChoice.ChooseOffer("nosuch").Id);

            OfferPopupViewModel.CurrentOffer = StartupChoice.ChooseOffer("spring25");
            var card = new OfferCardViewModel(new Prism.Events.EventAggregator());
            Assert.Equal("Spring sale", card.Title);
            Assert.Equal("$29.99", card.FirstYearPriceText);
            Assert.True(card.ShowPrices);
        }

        [Fact]
        public void TheRenewReminderTurnsOffThePopupRemindersTheRegisterReminderItsOwnToo()
        {
            var source = new PopupSourceService();
            var renew = new SubscriptionExpiredPopupViewModel(new ReminderService(null), new LoggerNLog(), source, null);
            Assert.Equal("renew-popup", source.SourcePopup);

            renew.TurnOffReminders(null);
            Assert.True(ProductKey.ToBool(ProductKey.Read("PopupRemindersDisabled"), false));
            Assert.Null(ProductKey.Read("UnregisteredProductReminderDisabled"));

            new ReminderViewModel(new ReminderService(null), null, source).TurnOffReminders(ReminderTypes.UnregisteredProduct);
            Assert.True(ProductKey.ToBool(ProductKey.Read("UnregisteredProductReminderDisabled"), false));
        }
    }
}
