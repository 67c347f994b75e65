using System;
using System.Collections.Generic;
using System.Linq;
using Services;
using Services.BackgroundApps;
using Services.Rescue;
using Services.ScanCategories;
using Xunit;

namespace DraleRel.Tests
{
    public class ProgramIssuesTests
    {
        public ProgramIssuesTests() { TestData.Isolate(); }

        static BackgroundApp App(string name, long instances, long leftovers, long mb = 0, string neverTouch = null, bool browser = false)
        {
            return new BackgroundApp { Name = name, ExePath = "/opt/" + name + ".exe", Instances = instances, Leftovers = leftovers, MemoryMB = mb, NeverTouch = neverTouch, IsBrowser = browser };
        }

        [Fact]
        public void ExtraCopiesAreTheProgramsWithCopiesBeyondUse()
        {
            var apps = new List<BackgroundApp>
            {
                App("Helper", 3, 2, 300), App("Single", 1, 0, 900), App("Big", 2, 1, 2048),
                App("Chrome", 9, 8, 4000, browser: true), App("Guard", 2, 1, 50, "security"), App("MsThing", 4, 3, 100),
            };
            var found = ExtraCopiesRules.Find(apps, p => p.Contains("MsThing") ? "Microsoft Corporation" : null);
            Assert.Equal(new[] { "Big", "Helper" }, found.Select(a => a.Name));
            Assert.Equal(2, ExtraCopiesRules.Extra(found[1]));
            Assert.Equal("3 copies running · 2 extra copies", ExtraCopiesRules.Detail(found[1]));

            // The service names each with the memory its extra copies take: two of three copies of 300 MB.
            var safe = new ExtraCopiesService(() => apps).SafeToRemove();
            var helper = safe.Single(a => a.Area == "Helper");
            Assert.Equal(200.0 * 1024 * 1024, helper.Size, 3);
            Assert.Equal("/opt/Helper.exe", helper.ExePath);
        }

        [Fact]
        public void ClosingExtraCopiesSortsEachProgramByWhatHappened()
        {
            var fresh = new List<BackgroundApp> { App("Helper", 3, 2), App("Stuck", 2, 1), App("Settled", 1, 0) };
            var cleaner = new ProgramIssueCleaner
            {
                ListApps = () => fresh,
                CloseExtras = a => a.Name == "Stuck" ? 0 : (int)a.Leftovers,
            };
            var outcome = cleaner.CloseExtraCopies(new[] { "/opt/Helper.exe", "/opt/Stuck.exe", "/opt/Settled.exe", "/opt/Closed.exe", "/opt/helper.exe" });
            Assert.Equal(new[] { new KeyValuePair<string, long>("Helper", 2) }, outcome.Fixed);
            Assert.Equal("Stuck", outcome.NotFixed.Single().Key);
            Assert.Equal("Left running", outcome.NotFixed.Single().Value);
            Assert.Equal(new[] { "Settled", "Closed" }, outcome.Gone);
            Assert.Empty(outcome.Problems);
        }

        [Fact]
        public void StartupEntriesAreTurnedOffOneByOneAndFailuresKept()
        {
            var rescue = new RescueCenter(TestData.NewFolder());
            var off = new List<string>();
            var cleaner = new ProgramIssueCleaner
            {
                Rescue = rescue,
                DisableAtStartup = c => { if (c.Name == "Locked") throw new AggregateException(new UnauthorizedAccessException("denied")); off.Add(c.Name); },
            };
            var outcome = cleaner.TurnOffAtStartup(new[] { new StartupCandidate { Name = "Tray", ExePath = "/opt/tray.exe" }, new StartupCandidate { Name = "Locked" } });
            Assert.Equal(new[] { "Tray" }, off);
            Assert.Equal("Tray", outcome.Fixed.Single().Key);
            Assert.Equal(new KeyValuePair<string, string>("Locked", "denied"), outcome.NotFixed.Single());
            Assert.Equal("Locked: denied", outcome.Problems.Single());
            Assert.Equal("note", rescue.List().Single().Steps.Single().Kind);

            // Without a startup service nothing is changed and every entry says so.
            var none = new ProgramIssueCleaner().TurnOffAtStartup(new[] { new StartupCandidate { Name = "Tray" } });
            Assert.Empty(none.Fixed);
            Assert.Equal("The startup list could not be changed.", none.NotFixed.Single().Value);
        }
    }
}
