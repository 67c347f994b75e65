using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Services.Blocker;
using Services.Credentials;
using Services.SecurityExtras;
using Services.Reputation;
using Services.TrustRating;
using Xunit;

namespace DraleRel.Tests
{
    /* False-positive reports (sent once, queued when the lab cannot be reached), blocker detections, the unknown programs kept for fingerprinting, and credential exposure. */
    public class ReputationTests
    {
        class Lab : FalsePositiveReporter
        {
            public bool Up;
            public List<FpReport> Got = new List<FpReport>();
            public Lab(string file) : base(file) { }
            protected override FpResult? Send(FpReport report)
            {
                if (!Up) return null;
                Got.Add(report);
                return FpResult.Sent;
            }
        }

        [Fact]
        public void ReportIsSentOnceAndQueuedWhileTheLabCannotBeReached()
        {
            var lab = new Lab(Path.Combine(TestData.NewFolder(), "fp.json")) { Up = true };
            var d = new DetectionRef { Name = "Adware.Toolbar", Path = @"C:\Tools\bar.exe", Sha256 = "ab12", Source = "quickcheck" };
            Assert.Equal(FpResult.Sent, lab.Report(d, " looks fine ", "me@example.com"));
            Assert.Equal("looks fine", lab.Got.Single().Comment);
            Assert.Equal(FpResult.AlreadyKnown, lab.Report(d, null, null));
            Assert.Single(lab.Got);

            lab.Up = false;
            var other = new DetectionRef { Name = "Riskware.X", Path = @"C:\x.exe" };
            Assert.Equal(FpResult.CouldNotSend, lab.Report(other, null, null));
            lab.Up = true;
            lab.RetryQueued();
            Assert.Equal("Riskware.X", lab.Got.Last().Name);
            lab.RetryQueued();
            Assert.Equal(2, lab.Got.Count);
            Assert.Equal(FpResult.AlreadyKnown, lab.Report(other, null, null));
        }

        [Fact]
        public void ReportRulesEmailAndMessages()
        {
            var lab = new Lab(Path.Combine(TestData.NewFolder(), "fp.json")) { Up = true };
            Assert.Equal(FpResult.Ignored, lab.Report(new DetectionRef(), null, null));
            Assert.Empty(lab.Got);
            Assert.True(FalsePositiveReporter.EmailOk(""));
            Assert.True(FalsePositiveReporter.EmailOk(" a.b@mail.example "));
            Assert.False(FalsePositiveReporter.EmailOk("a@b"));
            Assert.False(FalsePositiveReporter.EmailOk("no at sign.com"));
            Assert.Equal(FpResult.Sent, FpResult.Submitted);
            Assert.Equal(FpResult.AlreadyKnown, FpResult.Acknowledged);
            Assert.NotEqual(FalsePositiveReporter.MessageFor(FpResult.Sent), FalsePositiveReporter.MessageFor(FpResult.CouldNotSend));
        }

        [Fact]
        public void BlockerLineBecomesADetection()
        {
            var named = DetectionRef.FromBlocker(new BlockerActivity { Program = "spy.exe", Path = @"C:\spy.exe", Reason = "Known spyware (Spy.Agent)", Result = "Blocked" });
            Assert.Equal("Spy.Agent", named.Name);
            Assert.Equal("blocker", named.Source);
            Assert.False(named.SuspiciousNew);
            var fresh = DetectionRef.FromBlocker(new BlockerActivity { Program = "new.exe", Reason = "Suspicious (new detection)" });
            Assert.Equal("Suspicious (new detection)", fresh.Name);
            Assert.True(fresh.SuspiciousNew);
            Assert.Equal("x.exe", DetectionRef.FromBlocker(new BlockerActivity { Program = "x.exe" }).Name);
        }

        [Fact]
        public void UnknownProgramsAreKeptOnceAndVouchedOnesAreNot()
        {
            File.Delete(UnknownItems.StoreFile);
            var dir = TestData.NewFolder();
            var unknown = Path.Combine(dir, "tool.exe");
            File.WriteAllText(unknown, "tool" + Guid.NewGuid());
            var signed = Path.Combine(dir, "signed.exe");
            UnknownItems.Note(new List<UnknownSeen>
            {
                new UnknownSeen(unknown, "process", new TrustResult { Level = TrustLevel.Unknown }),
                new UnknownSeen(unknown.ToUpperInvariant(), "task"),
                new UnknownSeen(signed, "service", new TrustResult { Level = TrustLevel.Signed }),
                new UnknownSeen(Path.Combine(dir, "gone.exe"), "service"),
                new UnknownSeen(null, "process"),
            });
            // Ratings from the run cache only, so no lookup goes online.
            var due = TrustRatingService.CachedOnly(UnknownItems.Due);
            Assert.Equal(new[] { unknown }, due.Select(e => e.Path));
            Assert.Equal("process", due[0].Kind);
            File.Delete(UnknownItems.StoreFile);
        }

        [Fact]
        public void EveryBrowserKeepingPasswordsIsOneExposureAlert()
        {
            var r = ExposureStatus.Evaluate(new[]
            {
                new BrowserAccounts { Browser = "Chrome", SavedPasswords = 3, PasswordSites = { "mail.example", "bank.example" } },
                new BrowserAccounts { Browser = "Edge", SavedPasswords = 1, PasswordSites = { "MAIL.example" } },
                new BrowserAccounts { Browser = "Firefox", SavedPasswords = 0 },
                null,
            });
            Assert.Equal(2, r.Alerts);
            Assert.Equal(4, r.SavedPasswords);
            Assert.Equal(2, r.Sites);
            Assert.Equal(new[] { "Chrome", "Edge" }, r.Browsers);
            Assert.Equal(0, ExposureStatus.Evaluate(null).Alerts);
        }
    }
}
