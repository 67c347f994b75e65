/* The open-browser handling of a clean: which browsers with ticked items run, and closing them, over a fake process list. */
using System;
using System.Collections.Generic;
using System.Linq;
using Services.Cleaning;
using Services.Definitions;
using Services.Models;
using Xunit;

namespace DraleRel.Tests
{
    public class OpenBrowsersTests
    {
        // A process list where each program has a main process and a child; a program in Stubborn ignores the request to close.
        class FakeProcesses : IBrowserProcesses
        {
            public readonly Dictionary<string, List<BrowserProcess>> Procs = new Dictionary<string, List<BrowserProcess>>();
            public readonly HashSet<string> Stubborn = new HashSet<string>();
            public void Start(string name, int id)
            {
                Procs[name] = new List<BrowserProcess> { new BrowserProcess { Id = id, ParentId = 1, HasWindow = true }, new BrowserProcess { Id = id + 1, ParentId = id } };
            }
            public List<BrowserProcess> List(string processName) => Procs.TryGetValue(processName, out var l) ? l.ToList() : new List<BrowserProcess>();
            public bool Close(int id)
            {
                var name = Procs.FirstOrDefault(kv => kv.Value.Any(p => p.Id == id && p.HasWindow)).Key;
                if (name == null) return false;
                if (!Stubborn.Contains(name)) Procs.Remove(name);
                return true;
            }
        }

        static ErrorModel Model(ErrorTypes type, bool tick) => new ErrorModel
        {
            MachineErrorType = type,
            Items = new List<IErrorItem> { new FileErrorItem { Category = type.ToString(), RootCategory = ErrorModel.RootCategoryOf(type), ShouldFix = tick } }
        };

        [Fact]
        public void Only_running_browsers_with_ticked_items_are_found()
        {
            var os = new FakeProcesses();
            os.Start("chrome", 100);
            os.Start("firefox", 200);
            var errors = new List<ErrorModel>
            {
                Model(ErrorTypes.CHROME_TRACKING_COOKIES, true), Model(ErrorTypes.CHRCacheFiles, true),
                Model(ErrorTypes.FXCacheFiles, false),      // running, nothing ticked
                Model(ErrorTypes.EDGECacheFiles, true),     // ticked, not running
                Model(ErrorTypes.TemporaryFiles, true),     // no browser
            };

            var running = OpenBrowsers.Running(os, OpenBrowsers.WithCheckedItems(errors));

            Assert.Equal(new[] { "chrome" }, running.Select(r => r.Browser.Id));
            Assert.Equal(2, running[0].Processes.Count);
        }

        [Fact]
        public void A_browser_that_will_not_close_is_left_open()
        {
            var old = OpenBrowsers.SettleTime;
            OpenBrowsers.SettleTime = TimeSpan.FromMilliseconds(300);
            try
            {
                var os = new FakeProcesses();
                os.Start("chrome", 100);
                os.Start("firefox", 200);
                os.Stubborn.Add("firefox");
                var log = new List<string>();

                var outcome = OpenBrowsers.CloseAndSettle(os, OpenBrowsers.Running(os, new[] { "chrome", "firefox" }.Select(OpenBrowsers.Get).ToList()), log.Add);

                Assert.Equal(new[] { "chrome" }, outcome.Closed.Select(b => b.Id));
                Assert.Equal(new[] { "firefox" }, outcome.StillOpen.Select(b => b.Id));
                Assert.Contains(log, l => l.Contains("Firefox") && l.Contains("did not close"));
                Assert.NotNull(OpenBrowsers.LiveRoot(OpenBrowsers.Get("firefox"), os));
                Assert.Null(OpenBrowsers.LiveRoot(OpenBrowsers.Get("chrome"), os));
            }
            finally { OpenBrowsers.SettleTime = old; }
        }

        [Theory]
        [InlineData("CHROME_TRACKING_COOKIES", "Google Chrome", "chrome")]
        [InlineData("Opera cookies", null, "opera")]             // a group's category, read as a name
        [InlineData("Temporary Files", "Mozilla Firefox", "firefox")]   // a group's category: the item's root decides
        [InlineData("TemporaryFiles", "Mozilla Firefox", null)]  // an error type decides alone
        public void An_item_belongs_to_the_browser_its_type_or_names_give(string type, string root, string expected)
        {
            Assert.Equal(expected, OpenBrowsers.ForItem(type, new FileErrorItem { RootCategory = root })?.Id);
        }
    }
}
