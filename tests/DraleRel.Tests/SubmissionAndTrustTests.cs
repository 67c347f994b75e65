using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Services;
using Services.FileSubmission;
using Services.TrustRating;
using Xunit;

namespace DraleRel.Tests
{
    /* The upload consent answers and submission choices, and trust ratings answered from the local reputation cache with their display. */
    public class SubmissionAndTrustTests
    {
        [Fact]
        public void UploadAnswerForAnIdIsWrittenAndReadBack()
        {
            var submit = new FileSubmissionService(TestData.NewFolder());
            foreach (var answer in new[] { "always", "once", "never" })
            {
                var id = "req-" + answer;
                Assert.True(SubmissionConsent.WriteAnswer(id, answer, submit));
                Assert.Equal(answer, SubmissionConsent.ReadAnswer(id, submit));
            }
            Assert.Null(SubmissionConsent.ReadAnswer("req-unasked", submit));
        }

        [Fact]
        public void AlwaysAndNeverBecomeTheStandingChoiceAndOnceDoesNot()
        {
            var submit = new FileSubmissionService(TestData.NewFolder());
            Assert.Equal(AutoSendChoice.Ask, submit.LoadSettings().Choice);
            SubmissionConsent.WriteAnswer("a1", "once", submit);
            Assert.Equal(AutoSendChoice.Ask, submit.LoadSettings().Choice);
            SubmissionConsent.WriteAnswer("a2", "always", submit);
            Assert.Equal(AutoSendChoice.Always, submit.LoadSettings().Choice);
            SubmissionConsent.WriteAnswer("a3", "never", submit);
            Assert.Equal(AutoSendChoice.Never, submit.LoadSettings().Choice);

            submit.SubmitUnknownFiles = true;
            Assert.True(new FileSubmissionService(submit.Folder).SubmitUnknownFiles);
            Assert.Equal(AutoSendChoice.Never, submit.LoadSettings().Choice);
        }

        [Fact]
        public void BadIdsAndAnswersAreRefused()
        {
            var submit = new FileSubmissionService(TestData.NewFolder());
            Assert.False(SubmissionConsent.WriteAnswer("../escape", "once", submit));
            Assert.False(SubmissionConsent.WriteAnswer("", "once", submit));
            Assert.False(SubmissionConsent.WriteAnswer("ok", "maybe", submit));
            Assert.False(SubmissionConsent.WriteAnswer("ok", null, submit));
            Assert.False(Directory.Exists(Path.Combine(submit.Folder, "answers")));
        }

        [Fact]
        public void AutomaticSendRespectsTheStoredChoice()
        {
            var submit = new FileSubmissionService(TestData.NewFolder());
            var file = Path.Combine(submit.Folder, "sample.exe");
            File.WriteAllText(file, "x");
            submit.SetChoice(AutoSendChoice.Never);
            Assert.Equal(0, submit.Submit(new[] { new SampleCandidate { Path = file, Trust = TrustLevel.Suspicious } }, null, true, null));
            Assert.Equal(0, submit.Submit(new[] { new SampleCandidate { Path = Path.Combine(submit.Folder, "gone.exe") } }, null, false, null));
        }

        static string NewProgram(string content)
        {
            var file = Path.Combine(TestData.NewFolder(), "prog.exe");
            File.WriteAllText(file, content + Guid.NewGuid());
            return file;
        }

        static void PlantVerdicts(Dictionary<string, TrustRatingService.ReputationEntry> entries)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TrustRatingService.CacheFile));
            var all = File.Exists(TrustRatingService.CacheFile)
                ? JsonConvert.DeserializeObject<Dictionary<string, TrustRatingService.ReputationEntry>>(File.ReadAllText(TrustRatingService.CacheFile))
                : new Dictionary<string, TrustRatingService.ReputationEntry>();
            foreach (var e in entries) all[e.Key] = e.Value;
            File.WriteAllText(TrustRatingService.CacheFile, JsonConvert.SerializeObject(all));
            File.SetLastWriteTimeUtc(TrustRatingService.CacheFile, DateTime.UtcNow.AddSeconds(all.Count));
        }

        [Fact]
        public void LookupAnsweredFromTheLocalCacheGivesTheRatingItsRulesSay()
        {
            var clean = NewProgram("clean");
            var bad = NewProgram("bad");
            var odd = NewProgram("odd");
            var recentlyUnknown = NewProgram("unknown");
            var now = DateTime.UtcNow;
            PlantVerdicts(new Dictionary<string, TrustRatingService.ReputationEntry>
            {
                { FileSubmissionService.Sha256Of(clean), new TrustRatingService.ReputationEntry { Verdict = "clean", Publisher = "Example Ltd", CheckedUtc = now } },
                { FileSubmissionService.Sha256Of(bad), new TrustRatingService.ReputationEntry { Verdict = "malicious", CheckedUtc = now } },
                { FileSubmissionService.Sha256Of(odd), new TrustRatingService.ReputationEntry { Verdict = "suspicious", CheckedUtc = now } },
                { FileSubmissionService.Sha256Of(recentlyUnknown), new TrustRatingService.ReputationEntry { Verdict = "unknown", CheckedUtc = now } },
            });

            var t = TrustRatingService.GetTrustRating(clean);
            Assert.Equal(TrustLevel.Known, t.Level);
            Assert.Equal("Example Ltd", t.Publisher);
            Assert.Equal(TrustLevel.Dangerous, TrustRatingService.GetTrustRating(bad).Level);
            Assert.Equal(TrustLevel.Suspicious, TrustRatingService.GetTrustRating(odd).Level);
            var u = TrustRatingService.GetTrustRating(recentlyUnknown);
            Assert.Equal(TrustLevel.Unknown, u.Level);
            Assert.Equal("unsigned", u.Reason);

            Assert.Equal("Safe", TrustDisplay.Label(t));
            Assert.Equal("Suspicious", TrustDisplay.Label(TrustRatingService.GetTrustRating(bad)));
            Assert.Equal("Unknown", TrustDisplay.Label(u));
        }

        [Fact]
        public void MissingFilesAndUnratedPathsInsideCachedOnly()
        {
            var gone = Path.Combine(TestData.NewFolder(), "gone.exe");
            var missing = TrustRatingService.GetTrustRating(gone);
            Assert.True(TrustDisplay.IsMissing(missing));
            Assert.Equal("Missing", TrustDisplay.Label(missing));
            Assert.Null(TrustRatingService.GetTrustRating(""));

            var fresh = NewProgram("fresh");
            Assert.Null(TrustRatingService.CachedOnly(() => TrustRatingService.GetTrustRating(fresh)));
            Assert.Equal(TrustDisplay.Checking, TrustDisplay.Label(null));
            Assert.Equal(new[] { fresh }, TrustDisplay.StillToRate(new[] { fresh, fresh.ToUpperInvariant(), gone, null }).ToArray());
            Assert.Same(missing, TrustRatingService.CachedOnly(() => TrustRatingService.GetTrustRating(gone)));
        }

        [Fact]
        public void KeepOrderPutsKnownRowsInTheirOldPlaceAndNewOnesAfter()
        {
            var rows = new[] { "c", "new1", "a", "b", "new2" };
            var kept = TrustDisplay.KeepOrder(rows, new List<string> { "a", "b", "c" }, r => r);
            Assert.Equal(new[] { "a", "b", "c", "new1", "new2" }, kept);
            Assert.Equal(rows, TrustDisplay.KeepOrder(rows, null, r => r));
        }
    }
}
