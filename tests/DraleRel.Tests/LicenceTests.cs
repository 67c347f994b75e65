using System;
using Services;
using Services.Definitions;
using Services.Settings;
using Xunit;

namespace DraleRel.Tests
{
    /* The licence check with the registration server out of reach: every run is a Free copy. */
    [Collection("ProductRegistry")]
    public class LicenceTests : IDisposable
    {
        readonly TestProductKey _key = new TestProductKey();

        public LicenceTests() { new SubscriptionUtils().RemoveSubscriptionInfromation(false); }

        public void Dispose()
        {
            new SubscriptionUtils().RemoveSubscriptionInfromation(false);
            _key.Dispose();
        }

        static void Store(string name, string value) { ProductKey.Write(name, value); }

        [Fact]
        public void UnreachableServerLeavesStoredCodeUnlicensed()
        {
            var su = new SubscriptionUtils();
            Assert.Equal(RegistrationResponseTypes.NotRegistered, su.getRegistrationStatus("", false));

            Store(SubscriptionUtils.ActivationCodeValue, "ABCD-EFGH-JKLM-NPQR");
            Store(SubscriptionUtils.SerialExpiryDateValue, DateTime.Now.AddYears(1).Ticks.ToString());
            Assert.Equal(RegistrationResponseTypes.RegisteredServerError, su.getRegistrationStatus("", true));
            Assert.Equal(RegistrationResponseTypes.RegisteredServerError, new SubscriptionUtils().getRegistrationStatus("", false));
            Assert.NotEqual(RegistrationResponseTypes.RegisteredPaid, su.ReactivateThisPc());
            Assert.True(su.MayBePaidUser());
        }

        [Fact]
        public void WithoutACodeTheFirstCheckMakesTheCopyFreeSoALaterProAnswerIsAChange()
        {
            // As in a new process, nothing is known yet.
            typeof(Services.Utils.LicenseState).GetField("_pro", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            Assert.Equal(RegistrationResponseTypes.NotRegistered, new SubscriptionUtils().getRegistrationStatus("", false));
            Assert.False(Services.Utils.LicenseState.IsPro);
            bool? changed = null;
            Action<bool> listener = pro => changed = pro;
            Services.Utils.LicenseState.Changed += listener;
            try { Services.Utils.LicenseState.Report(true); }
            finally { Services.Utils.LicenseState.Changed -= listener; Services.Utils.LicenseState.Report(false); }
            Assert.True(changed);
        }

        [Fact]
        public void RegistrationWithoutServerStoresNoCode()
        {
            var su = new SubscriptionUtils();
            string message = su.doRegistration("ABCD-EFGH-JKLM-NPQR");

            Assert.Contains("could not be reached", message);
            Assert.Null(su.getActivationCode());
            Assert.Equal(RegistrationResponseTypes.NotRegistered, su.getRegistrationStatus("", false));
            Assert.Throws<InvalidOperationException>(() => su.ReleaseThisPc(out _));
        }

        [Fact]
        public void RegistrationRefusedByTheLicenceStandInStoresNoCodeAndStaysFree()
        {
            var old = (string[])Constants.REG_BASE_URLs.Clone();
            using (var server = StandIn.Start(TestData.NewFolder()))
            {
                for (int i = 0; i < old.Length; i++) Constants.REG_BASE_URLs[i] = server.BaseAddress + "fennolin/";
                try
                {
                    var su = new SubscriptionUtils();
                    // The refusal reaches the app's listeners as Free when Pro was reported before.
                    bool? changed = null;
                    Action<bool> listener = pro => changed = pro;
                    Services.Utils.LicenseState.Report(true);
                    Services.Utils.LicenseState.Changed += listener;
                    try { Assert.Contains("not valid", su.doRegistration("ABCD-EFGH-JKLM-NPQR")); }
                    finally { Services.Utils.LicenseState.Changed -= listener; }
                    Assert.False(changed);
                    Assert.Contains(server.Requests, r => r.StartsWith("/fennolin/auth.php?action=register&code=ABCD-EFGH-JKLM-NPQR"));
                    Assert.Null(su.getActivationCode());
                    Assert.Equal(RegistrationResponseTypes.NotRegistered, su.getRegistrationStatus("", false));
                }
                finally { old.CopyTo(Constants.REG_BASE_URLs, 0); }
            }
        }

        [Fact]
        public void FailingChecksAreMarkedAndCountAsLongAfterTwoWeeks()
        {
            var su = new SubscriptionUtils();
            Store(SubscriptionUtils.ActivationCodeValue, "ABCD-EFGH-JKLM-NPQR");
            su.getRegistrationStatus();
            Assert.False(su.LicenseCheckFailingLong());

            Store(SubscriptionUtils.LicenseCheckFailingSinceValue, DateTime.UtcNow.AddDays(-SubscriptionUtils.FailingLongDays - 1).Ticks.ToString());
            su.getRegistrationStatus();
            Assert.True(su.LicenseCheckFailingLong());

            su.RemoveSubscriptionInfromation(false);
            Assert.False(su.LicenseCheckFailingLong());
            Assert.False(su.MayBePaidUser());
        }

        [Fact]
        public void StoredDatesGiveDaysLeftSeatsAndSaleSuppression()
        {
            var su = new SubscriptionUtils();
            Store(SubscriptionUtils.SerialExpiryDateValue, DateTime.Today.AddDays(10).Ticks.ToString());
            Assert.Equal(10, su.GetSerialExpirationDaysLeftOffiline());
            Assert.False(su.SuppressSaleOffers());
            Assert.Null(su.GetSeatsFullSince());

            Store(SubscriptionUtils.ActivationCodeValue, "ABCD-EFGH-JKLM-NPQR");
            Store(SubscriptionUtils.SerialExpiryDateValue, DateTime.Today.AddDays(-1).Ticks.ToString());
            Assert.Equal(0, su.GetSerialExpirationDaysLeftOffiline());
            Assert.True(su.SuppressSaleOffers());

            var since = new DateTime(2026, 3, 1, 8, 0, 0);
            Store(SubscriptionUtils.SeatsFullSinceValue, since.Ticks.ToString());
            Assert.Equal(since, su.GetSeatsFullSince());
        }
    }
}

namespace DraleRel.Tests
{
    public class ActivationCodeTests
    {
        [Fact]
        public void CodesAreTwentyDigitsInAnyGrouping()
        {
            Assert.True(ActivationCodeFormat.IsValid("9979 1235-4444 8283 6251"));
            Assert.Equal("99791235444482836251", ActivationCodeFormat.Normalize(" 9979-1235 4444-8283-6251 "));
            Assert.False(ActivationCodeFormat.IsValid("9979 1235"));
            Assert.False(ActivationCodeFormat.LooksWrong("9979 1235"));
            Assert.True(ActivationCodeFormat.LooksWrong("9979 12A5"));
            Assert.True(ActivationCodeFormat.LooksWrong("997912354444828362519"));

            Assert.Equal("99791235444482836251", ActivationCodeFormat.FromClipboard("Thanks!\nYour code: 9979 1235 4444 8283 6251\nKeep it safe."));
            Assert.Null(ActivationCodeFormat.FromClipboard("order 123456789012345678901 shipped"));
            Assert.Null(ActivationCodeFormat.FromClipboard("hello"));
        }

        [Fact]
        public void SeatsNoticeShowsOncePerFullMoment()
        {
            var since = new DateTime(2026, 2, 1, 9, 30, 0);
            Assert.True(LicenseSeats.ShouldShowNotice(since, null));
            Assert.False(LicenseSeats.ShouldShowNotice(since, since.Ticks.ToString()));
            Assert.True(LicenseSeats.ShouldShowNotice(since.AddDays(3), since.Ticks.ToString()));
            Assert.False(LicenseSeats.ShouldShowNotice(null, null));
            Assert.False(LicenseKeyWriter.ServiceAnswers());
        }
    }
}
