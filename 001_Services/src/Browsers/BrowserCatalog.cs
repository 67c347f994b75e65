/* The browsers the program knows, looked up by display name or by id. */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Services.Browsers
{
    public static class BrowserCatalog
    {
        public static List<BrowserDef> All { get; } = new List<BrowserDef>
        {
            Chromium("chrome", "Chrome", @"Google\Chrome\User Data", "chrome", @"Google\Chrome", "chrome://extensions"),
            Chromium("chrome-beta", "Chrome Beta", @"Google\Chrome Beta\User Data", "chrome", @"Google\Chrome", "chrome://extensions", "Chrome"),
            Chromium("chrome-dev", "Chrome Dev", @"Google\Chrome Dev\User Data", "chrome", @"Google\Chrome", "chrome://extensions", "Chrome"),
            Chromium("chrome-canary", "Chrome Canary", @"Google\Chrome SxS\User Data", "chrome", @"Google\Chrome", "chrome://extensions", "Chrome"),
            Chromium("edge", "Edge", @"Microsoft\Edge\User Data", "msedge", @"Microsoft\Edge", "edge://extensions"),
            Chromium("edge-beta", "Edge Beta", @"Microsoft\Edge Beta\User Data", "msedge", @"Microsoft\Edge", "edge://extensions", "Edge"),
            Chromium("edge-dev", "Edge Dev", @"Microsoft\Edge Dev\User Data", "msedge", @"Microsoft\Edge", "edge://extensions", "Edge"),
            Chromium("brave", "Brave", @"BraveSoftware\Brave-Browser\User Data", "brave", @"BraveSoftware\Brave", "brave://extensions"),
            new BrowserDef { Id = "vivaldi", Name = "Vivaldi", Engine = BrowserEngine.Chromium, DataFolder = @"Vivaldi\User Data", ProcessName = "vivaldi",
                CanRemove = true, CanSwitch = false, ExtensionsPage = "vivaldi://extensions" },
            new BrowserDef { Id = "opera", Name = "Opera", Engine = BrowserEngine.Chromium, OperaLayout = true, Roaming = true,
                DataFolder = @"Opera Software\Opera Stable", ProcessName = "opera", ExtensionsPage = "opera://extensions" },
            new BrowserDef { Id = "opera-gx", Name = "Opera GX", Engine = BrowserEngine.Chromium, OperaLayout = true, Roaming = true,
                DataFolder = @"Opera Software\Opera GX Stable", ProcessName = "opera", ExtensionsPage = "opera://extensions" },
            new BrowserDef { Id = "firefox", Name = "Firefox", Engine = BrowserEngine.Gecko, Roaming = true, CanRemove = true,
                DataFolder = @"Mozilla\Firefox\Profiles", ProcessName = "firefox", ExtensionsPage = "about:addons" },
            new BrowserDef { Id = "librewolf", Name = "LibreWolf", Engine = BrowserEngine.Gecko, Roaming = true,
                DataFolder = @"librewolf\Profiles", ProcessName = "librewolf", ExtensionsPage = "about:addons" },
            new BrowserDef { Id = "thunderbird", Name = "Thunderbird", Engine = BrowserEngine.Gecko, Mail = true, Roaming = true,
                DataFolder = @"Thunderbird\Profiles", ProcessName = "thunderbird", ExtensionsPage = "about:addons" },
        };

        private static BrowserDef Chromium(string id, string name, string data, string process, string policy, string page, string shares = null)
        {
            return new BrowserDef { Id = id, Name = name, Engine = BrowserEngine.Chromium, DataFolder = data, ProcessName = process,
                PolicyKey = policy, ExtensionsPage = page, CanRemove = true, CanSwitch = true, SharesSwitchWith = shares };
        }

        public static BrowserDef ByName(string name)
        {
            return All.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public static BrowserDef Get(string id)
        {
            return All.FirstOrDefault(b => string.Equals(b.Id, id, StringComparison.OrdinalIgnoreCase));
        }
    }
}
