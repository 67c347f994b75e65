/*
 * The browsers a clean may find open: which browser a scan item or a clean target belongs to, which
 * of the browsers with ticked items are running (through IBrowserProcesses), and closing them
 * politely before a clean. A browser counts as closed only once none of its processes is left
 * after SettleTime; one that stays open is reported in StillOpen and never ended by force.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Services.BrowserExtensions;
using Services.Browsers;
using Services.Definitions;
using Services.Models;

namespace Services.Cleaning
{
    /// <summary>A browser found running, with the processes it had then.</summary>
    public class RunningBrowser
    {
        public BrowserInfo Browser { get; set; }
        public List<BrowserProcess> Processes { get; set; } = new List<BrowserProcess>();
    }

    /// <summary>What CloseAndSettle did: the browsers that closed and those still open.</summary>
    public class BrowserCloseOutcome
    {
        public List<BrowserInfo> Closed { get; } = new List<BrowserInfo>();
        public List<BrowserInfo> StillOpen { get; } = new List<BrowserInfo>();
    }

    public static class OpenBrowsers
    {
        /// <summary>How long a browser asked to close may take until none of its processes is left.</summary>
        public static TimeSpan SettleTime { get; set; } = TimeSpan.FromSeconds(15);

        // Vendor words the scan's root categories put before a browser's name ("Google Chrome").
        private static readonly string[] Vendors = { "Google ", "Mozilla ", "Microsoft " };

        public static List<BrowserInfo> All { get; } = new List<BrowserInfo>
        {
            new BrowserInfo { Id = "chrome", DisplayName = "Chrome", ProcessName = "chrome" },
            new BrowserInfo { Id = "edge", DisplayName = "Edge", ProcessName = "msedge" },
            new BrowserInfo { Id = "firefox", DisplayName = "Firefox", ProcessName = "firefox" },
            new BrowserInfo { Id = "opera", DisplayName = "Opera", ProcessName = "opera" },
            new BrowserInfo { Id = "brave", DisplayName = "Brave", ProcessName = "brave" },
            new BrowserInfo { Id = "vivaldi", DisplayName = "Vivaldi", ProcessName = "vivaldi" },
            new BrowserInfo { Id = "ie", DisplayName = "Internet Explorer", ProcessName = "iexplore" },
        };

        /// <summary>The browser of a clean target's or a catalog browser's id (a channel such as "chrome-beta" is its program); null when unknown.</summary>
        public static BrowserInfo Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            var b = All.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            if (b != null) return b;
            var def = BrowserCatalog.Get(id);
            return def == null ? null : All.FirstOrDefault(x => string.Equals(x.ProcessName, def.ProcessName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The browser a name starts with, after a vendor word: "Google Chrome", "Chrome cookies", "Firefox"; null for any other name.</summary>
        public static BrowserInfo ByName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            name = name.Trim();
            var vendor = Vendors.FirstOrDefault(v => name.StartsWith(v, StringComparison.OrdinalIgnoreCase));
            if (vendor != null) name = name.Substring(vendor.Length);
            return All.FirstOrDefault(b => string.Equals(name, b.DisplayName, StringComparison.OrdinalIgnoreCase)
                                           || name.StartsWith(b.DisplayName + " ", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The browser whose data a scan item is. errorType is the name of the item's error type, whose
        /// group decides; any other text (a group's category) is read as a name, after the item's root category.
        /// </summary>
        public static BrowserInfo ForItem(string errorType, IErrorItem item)
        {
            ErrorTypes type;
            if (!string.IsNullOrEmpty(errorType) && !char.IsDigit(errorType[0]) && Enum.TryParse(errorType, out type))
                return ByName(ErrorModel.RootCategoryOf(type));
            return ByName(item?.RootCategory) ?? ByName(errorType);
        }

        /// <summary>Each browser that has a ticked item among the errors, once, in the order first met.</summary>
        public static List<BrowserInfo> WithCheckedItems(List<ErrorModel> errors)
        {
            var found = new List<BrowserInfo>();
            foreach (var e in errors ?? new List<ErrorModel>())
                foreach (var i in e?.Items ?? new List<IErrorItem>())
                {
                    if (i == null || !i.ShouldFix) continue;
                    var b = ForItem(e.MachineErrorType.ToString(), i);
                    if (b != null && !found.Any(x => x.Id == b.Id)) found.Add(b);
                }
            return found;
        }

        /// <summary>The browsers of the list that have a process running.</summary>
        public static List<RunningBrowser> Running(IBrowserProcesses os, List<BrowserInfo> browsers)
        {
            var running = new List<RunningBrowser>();
            foreach (var b in browsers ?? new List<BrowserInfo>())
            {
                var ps = os.List(b.ProcessName);
                if (ps.Count > 0) running.Add(new RunningBrowser { Browser = b, Processes = ps });
            }
            return running;
        }

        /// <summary>The processes of a browser that no other of its processes started: its main windows.</summary>
        public static List<BrowserProcess> Roots(List<BrowserProcess> processes)
        {
            return processes.Where(p => !p.ParentId.HasValue || !processes.Any(o => o.Id == p.ParentId.Value)).ToList();
        }

        /// <summary>The browser's main process while it runs; null once it is closed.</summary>
        public static BrowserProcess LiveRoot(BrowserInfo browser, IBrowserProcesses os = null)
        {
            return Roots((os ?? new WindowsBrowserProcesses()).List(browser.ProcessName)).FirstOrDefault();
        }

        /// <summary>
        /// Asks each browser's main processes to close, then waits up to SettleTime for all of its
        /// processes to go. What is left running is reported in StillOpen.
        /// </summary>
        public static BrowserCloseOutcome CloseAndSettle(IBrowserProcesses os, IEnumerable<RunningBrowser> browsers, Action<string> log)
        {
            var outcome = new BrowserCloseOutcome();
            foreach (var r in browsers ?? new RunningBrowser[0])
            {
                var name = r.Browser.DisplayName;
                var asked = Roots(os.List(r.Browser.ProcessName)).Count(p => os.Close(p.Id));
                var until = DateTime.UtcNow + SettleTime;
                while (os.List(r.Browser.ProcessName).Count > 0 && DateTime.UtcNow < until)
                    Thread.Sleep(250);
                if (os.List(r.Browser.ProcessName).Count == 0)
                {
                    outcome.Closed.Add(r.Browser);
                    log?.Invoke("[browsers] " + name + " closed");
                }
                else
                {
                    outcome.StillOpen.Add(r.Browser);
                    log?.Invoke("[browsers] " + name + " did not close (" + asked + " window(s) asked): left open, its data is skipped");
                }
            }
            return outcome;
        }

        /// <summary>Whether every one of the browsers reopens the last tabs at its next start (its own startup setting).</summary>
        public static bool TabsComeBack(IEnumerable<BrowserInfo> browsers)
        {
            return browsers.All(b =>
            {
                var def = BrowserCatalog.Get(b.Id);
                if (def == null) return false;
                try
                {
                    var profiles = BrowserInstalls.Profiles(def, def.DataPath);
                    if (def.Engine == BrowserEngine.Gecko)
                        return profiles.Any(p => File.Exists(Path.Combine(p, "prefs.js"))
                            && Regex.IsMatch(File.ReadAllText(Path.Combine(p, "prefs.js")), "user_pref\\(\"browser\\.startup\\.page\",\\s*3\\)"));
                    return profiles.Any(p => File.Exists(Path.Combine(p, "Preferences"))
                        && (int?)JObject.Parse(File.ReadAllText(Path.Combine(p, "Preferences"))).SelectToken("session.restore_on_startup") == 1);
                }
                catch (Exception) { return false; }
            });
        }
    }
}
