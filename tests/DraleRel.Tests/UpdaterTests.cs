/* The updater's start (switch -> popup) and the popup rules, below the window. */
using System;
using EvlaNex;
using EvlaNex.Utils;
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
