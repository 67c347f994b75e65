/* The new UI below the window: the subscription code and seat line as the Options card shows them,
   and the tune-up page's tiles taking the status lines background work sets after the page is shown. */
using System.Collections.Generic;
using System.Linq;
using FennoLin.ViewModels.NewUi.Screens;
using Services.Localization;
using Services.Models;
using Services.Utils;
using Xunit;

namespace DraleRel.Tests
{
    public class SubscriptionCodeDisplayTests
    {
        [Fact]
        public void TheCodeShowsInGroupsOfFourOrMaskedToItsLastGroup()
        {
            Assert.Equal("1234 5678 9012 3456 7890", SubscriptionView.Full("12345-678901234567890"));
            Assert.Equal("•••• •••• •••• •••• 7890", SubscriptionView.Mask("12345678901234567890"));
            Assert.Equal("", SubscriptionView.Full(null));
        }

        [Fact]
        public void TheSeatLineNeedsASeatCount()
        {
            string reason = null;
            Assert.Null(SubscriptionView.ComputersLine(new SubscriptionDetails { Computers = 1, Computers_Total = 0 }, ref reason));
            Assert.NotNull(reason);
            var line = SubscriptionView.ComputersLine(new SubscriptionDetails { Computers = 2, Computers_Total = 3 }, ref reason);
            Assert.Equal(Loc.F("Options.Subscription.ActivatedOn", Loc.N(2), Loc.N(3)), line);
        }
    }

    public class TuneupHubTests
    {
        [Fact]
        public void AStatusSetAfterThePageIsBuiltReachesItsTile()
        {
            var tile = TuneupViewModel.CreateSample(false).AllTiles.First(t => t.Key == "bloatware");
            var changed = new List<string>();
            tile.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            bool good;
            tile.Status = TuneupStatus.Bloatware(0, out good);
            tile.StatusGood = good;
            Assert.Equal(new[] { "Status", "StatusGood" }, changed);
        }
    }
}
