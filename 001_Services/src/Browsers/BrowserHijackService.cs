/*
 * Browser hijack check: reads each profile's home page, startup pages and search engine (Chromium
 * Preferences, Gecko prefs.js) and reports those that point at a hijacker's page. Fix puts the
 * setting back to the browser's default, keeping the old file in the Rescue Center.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Services.BrowserExtensions;
using Services.Models;
using Services.Rescue;

namespace Services.Browsers
{
    public class BrowserHijackService
    {
        public const string Homepage = "homepage";
        public const string SearchEngine = "search engine";
        public const string StartupPage = "startup page";

        /// <summary>Words in the host names of known hijackers' pages.</summary>
        public static readonly string[] HijackerHosts =
        {
            "conduit", "mywebsearch", "babylon", "delta-search", "sweetpacks", "sweet-page", "snap.do", "trovi", "webssearches", "mystartsearch", "istartsurf"
        };

        /// <summary>Search engines whose pages are never taken for a hijack.</summary>
        public static readonly string[] KnownSearchHosts =
        {
            "google.", "bing.com", "duckduckgo.com", "yahoo.com", "ecosia.org", "startpage.com", "search.brave.com", "yandex.", "baidu.com", "qwant.com", "naver.com", "seznam.cz"
        };

        private static readonly Regex GeckoPref = new Regex("^\\s*user_pref\\(\"([^\"]+)\",\\s*\"(.*)\"\\);", RegexOptions.Compiled);

        public List<HijackFinding> Scan()
        {
            var found = new List<HijackFinding>();
            foreach (var def in BrowserCatalog.All.Where(b => !b.Mail))
            {
                try
                {
                    foreach (var profile in BrowserInstalls.Profiles(def, def.DataPath))
                        found.AddRange(ScanProfile(def, profile));
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is Newtonsoft.Json.JsonException) { }
            }
            return found;
        }

        public List<HijackFinding> ScanProfile(BrowserDef def, string profilePath)
        {
            var values = new List<Tuple<string, string>>();
            if (def.Engine == BrowserEngine.Gecko)
            {
                var prefs = Path.Combine(profilePath, "prefs.js");
                if (File.Exists(prefs))
                    foreach (var line in File.ReadAllLines(prefs))
                    {
                        var m = GeckoPref.Match(line);
                        if (m.Success && m.Groups[1].Value == "browser.startup.homepage")
                            values.AddRange(m.Groups[2].Value.Split('|').Select(u => Tuple.Create(Homepage, u)));
                    }
            }
            else
            {
                var file = Path.Combine(profilePath, "Preferences");
                if (File.Exists(file))
                {
                    var root = JObject.Parse(File.ReadAllText(file));
                    if (!((bool?)root["homepage_is_newtabpage"] ?? false) && root["homepage"] is JValue home)
                        values.Add(Tuple.Create(Homepage, (string)home));
                    if ((int?)root.SelectToken("session.restore_on_startup") == 4 && root.SelectToken("session.startup_urls") is JArray urls)
                        values.AddRange(urls.Select(u => Tuple.Create(StartupPage, (string)u)));
                    var search = root.SelectToken("default_search_provider_data.template_url_data.url") ?? root.SelectToken("default_search_provider.search_url");
                    if (search != null) values.Add(Tuple.Create(SearchEngine, (string)search));
                }
            }
            return values.Where(v => IsHijacked(v.Item2)).Select(v => new HijackFinding
            {
                BrowserId = def.Id, BrowserName = def.Name, Profile = Path.GetFileName(profilePath), ProfilePath = profilePath, Setting = v.Item1, Value = v.Item2
            }).ToList();
        }

        /// <summary>A page on a known hijacker's host, or a search page on a host that is no known search engine.</summary>
        public static bool IsHijacked(string url)
        {
            Uri uri;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url.Replace("{searchTerms}", "x"), UriKind.Absolute, out uri)) return false;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
            var host = uri.Host.ToLowerInvariant();
            if (HijackerHosts.Any(host.Contains)) return true;
            return host.Contains("search") && !KnownSearchHosts.Any(host.Contains);
        }

        /// <summary>Puts the setting back to the browser's default; the browser must be closed.</summary>
        public FixResult Fix(HijackFinding finding, RescueCenter rescue)
        {
            var def = BrowserCatalog.Get(finding.BrowserId);
            if (def == null) return FixResult.Not(CleanSkipReason.NotAFixItem);
            if (BrowserExtensionToggler.IsRunning(def)) return FixResult.Not(CleanSkipReason.BrowserRunning, def.Name);
            var file = Path.Combine(finding.ProfilePath, def.Engine == BrowserEngine.Gecko ? "prefs.js" : "Preferences");
            if (!File.Exists(file)) return FixResult.Not(CleanSkipReason.AlreadyClean);
            string text;
            if (def.Engine == BrowserEngine.Gecko)
                text = string.Join(Environment.NewLine, File.ReadAllLines(file).Where(l => { var m = GeckoPref.Match(l); return !(m.Success && m.Groups[1].Value == "browser.startup.homepage"); })) + Environment.NewLine;
            else
            {
                var root = JObject.Parse(File.ReadAllText(file));
                switch (finding.Setting)
                {
                    case Homepage:
                        root.Remove("homepage");
                        root["homepage_is_newtabpage"] = true;
                        break;
                    case StartupPage:
                        if (root["session"] is JObject session) { session.Remove("startup_urls"); session["restore_on_startup"] = 5; }
                        break;
                    case SearchEngine:
                        root.Remove("default_search_provider_data");
                        root.Remove("default_search_provider");
                        break;
                }
                text = root.ToString(Newtonsoft.Json.Formatting.None);
            }
            var t = rescue.Begin("browsers", finding.BrowserName + ": " + finding.Setting);
            try
            {
                t.KeepFile(file);
                File.WriteAllText(file, text);
                t.Commit();
            }
            catch (Exception)
            {
                t.Discard();
                throw;
            }
            return FixResult.Ok();
        }
    }
}
