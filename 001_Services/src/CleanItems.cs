/*
 * The clean engine's catalogue: Windows leftovers, browser caches and application caches, and
 * the ids of the items only an administrator may clean.
 */
using System.Collections.Generic;

namespace Services
{
    public static class CleanItems
    {
        // The Chrome, Edge and Firefox caches are ticked through the scanner's own browser options.
        public static List<CleanItemDef> All { get; } = new List<CleanItemDef>
        {
            new CleanItemDef { Id = "win.usertemp", Group = CleanGroup.Windows, NameKey = "Clean.Item.UserTemp", Default = true, Undo = true, MinAgeHours = 24, Paths = new[] { @"%TEMP%" } },
            new CleanItemDef { Id = "win.wintemp", Group = CleanGroup.Windows, NameKey = "Clean.Item.WindowsTemp", Default = true, Undo = true, MinAgeHours = 24, Paths = new[] { @"%WINDIR%\Temp" } },
            new CleanItemDef { Id = "win.crashdumps", Group = CleanGroup.Windows, NameKey = "Clean.Item.CrashDumps", Default = true, Undo = true, Mask = "*.dmp", Paths = new[] { @"%LOCALAPPDATA%\CrashDumps" } },
            new CleanItemDef { Id = "win.errorreports", Group = CleanGroup.Windows, NameKey = "Clean.Item.ErrorReports", Default = true, Undo = false, Paths = new[] { @"%PROGRAMDATA%\Microsoft\Windows\WER\ReportArchive", @"%PROGRAMDATA%\Microsoft\Windows\WER\ReportQueue", @"%LOCALAPPDATA%\Microsoft\Windows\WER\ReportArchive" } },
            new CleanItemDef { Id = "win.thumbcache", Group = CleanGroup.Windows, NameKey = "Clean.Item.Thumbnails", Default = true, Undo = false, Mask = "thumbcache_*.db", Paths = new[] { @"%LOCALAPPDATA%\Microsoft\Windows\Explorer" } },
            new CleanItemDef { Id = "win.iconcache", Group = CleanGroup.Windows, NameKey = "Clean.Item.IconCache", WarnKey = "Clean.Warn.IconsRebuild", Default = false, Undo = false, Paths = new[] { @"%LOCALAPPDATA%\IconCache.db" } },
            new CleanItemDef { Id = "win.recent", Group = CleanGroup.Windows, NameKey = "Clean.Item.RecentFiles", WarnKey = "Clean.Warn.RecentLists", Default = false, Undo = true, Mask = "*.lnk", Paths = new[] { @"%APPDATA%\Microsoft\Windows\Recent" } },
            new CleanItemDef { Id = "win.updatecache", Group = CleanGroup.Windows, NameKey = "Clean.Item.UpdateDownloads", WarnKey = "Clean.Warn.UpdateDownloads", Default = false, Undo = false, MinAgeHours = 72, Paths = new[] { @"%WINDIR%\SoftwareDistribution\Download" }, Processes = new[] { "TiWorker", "wuauclt" } },

            new CleanItemDef { Id = "chrome.cache", Group = CleanGroup.Browsers, ExistingSetting = true, Setting = "IsChromeInternetCacheEnabled", NameKey = "Clean.Item.BrowserCache", Default = true, BrowserId = "chrome", Owner = "Google Chrome", Processes = new[] { "chrome" }, Paths = new[] { @"%LOCALAPPDATA%\Google\Chrome\User Data\*\Cache\Cache_Data", @"%LOCALAPPDATA%\Google\Chrome\User Data\*\Code Cache" } },
            new CleanItemDef { Id = "edge.cache", Group = CleanGroup.Browsers, ExistingSetting = true, Setting = "IsEdgeInternetCacheEnabled", NameKey = "Clean.Item.BrowserCache", Default = true, BrowserId = "edge", Owner = "Microsoft Edge", Processes = new[] { "msedge" }, Paths = new[] { @"%LOCALAPPDATA%\Microsoft\Edge\User Data\*\Cache\Cache_Data", @"%LOCALAPPDATA%\Microsoft\Edge\User Data\*\Code Cache" } },
            new CleanItemDef { Id = "firefox.cache", Group = CleanGroup.Browsers, ExistingSetting = true, Setting = "IsFirefoxInternetCacheEnabled", NameKey = "Clean.Item.BrowserCache", Default = true, BrowserId = "firefox", Owner = "Firefox", Processes = new[] { "firefox" }, Paths = new[] { @"%LOCALAPPDATA%\Mozilla\Firefox\Profiles\*\cache2" } },
            new CleanItemDef { Id = "brave.cache", Group = CleanGroup.Browsers, NameKey = "Clean.Item.BrowserCache", Default = true, BrowserId = "brave", Owner = "Brave", Processes = new[] { "brave" }, Paths = new[] { @"%LOCALAPPDATA%\BraveSoftware\Brave-Browser\User Data\*\Cache\Cache_Data" } },
            new CleanItemDef { Id = "opera.cache", Group = CleanGroup.Browsers, NameKey = "Clean.Item.BrowserCache", Default = true, BrowserId = "opera", Owner = "Opera", Processes = new[] { "opera" }, Paths = new[] { @"%LOCALAPPDATA%\Opera Software\Opera Stable\Cache\Cache_Data" } },

            new CleanItemDef { Id = "app.java", Group = CleanGroup.Applications, NameKey = "Clean.Item.JavaCache", Default = true, Owner = "Java", Processes = new[] { "javaw", "javaws" }, Paths = new[] { @"%USERPROFILE%\AppData\LocalLow\Sun\Java\Deployment\cache" } },
            new CleanItemDef { Id = "app.teams", Group = CleanGroup.Applications, NameKey = "Clean.Item.TeamsCache", Default = true, Owner = "Microsoft Teams", Processes = new[] { "Teams" }, Paths = new[] { @"%APPDATA%\Microsoft\Teams\Cache", @"%APPDATA%\Microsoft\Teams\Service Worker\CacheStorage" } },
            new CleanItemDef { Id = "app.discord", Group = CleanGroup.Applications, NameKey = "Clean.Item.DiscordCache", Default = true, Owner = "Discord", Processes = new[] { "Discord" }, Paths = new[] { @"%APPDATA%\discord\Cache\Cache_Data", @"%APPDATA%\discord\Code Cache" } },
            new CleanItemDef { Id = "app.spotify", Group = CleanGroup.Applications, NameKey = "Clean.Item.SpotifyCache", WarnKey = "Clean.Warn.OfflineMusic", Default = false, Owner = "Spotify", Processes = new[] { "Spotify" }, Paths = new[] { @"%LOCALAPPDATA%\Spotify\Data" } },
            new CleanItemDef { Id = "app.officecache", Group = CleanGroup.Applications, NameKey = "Clean.Item.OfficeCache", WarnKey = "Clean.Warn.OfficeUploads", Default = false, Owner = "Microsoft Office", Processes = new[] { "WINWORD", "EXCEL", "POWERPNT", "MSOSYNC" }, Paths = new[] { @"%LOCALAPPDATA%\Microsoft\Office\16.0\OfficeFileCache" } },
        };

        /// <summary>Items under the Windows and program-data folders that a standard user may not change.</summary>
        public static HashSet<string> NeedsAdmin { get; } = new HashSet<string> { "win.wintemp", "win.errorreports", "win.updatecache" };
    }
}
