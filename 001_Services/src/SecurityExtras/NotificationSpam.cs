/*
 * Notification spam: sites that tricked the user into allowing browser notifications and then push
 * fake alerts. Read lists the notification permissions of the Chromium browsers (the profile's
 * Preferences file) and, when asked, of Firefox (permissions.sqlite), each rated Spam, Looks fine or
 * Unknown. Remove takes a site's permission away while its browser is closed; the changed file is
 * kept in the Rescue Center first.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Services.BrowserExtensions;
using Services.Browsers;
using Services.Localization;
using Services.Rescue;

namespace Services.SecurityExtras
{
    public class NotificationSpam
    {
        public static string Chrome => "Chrome";
        public static string KindAllow => "allow";
        public static string KindBlock => "block";

        static readonly string[] SpamTlds = { ".click", ".top", ".xyz", ".buzz", ".icu", ".monster", ".cyou", ".cfd", ".sbs", ".quest", ".rest", ".bond" };
        static readonly string[] SpamWords = { "captcha", "robot", "verify", "clickallow", "allow-", "push", "notif", "alert", "prize", "winner" };
        static readonly string[] KnownFine =
        {
            "google.com", "youtube.com", "facebook.com", "messenger.com", "instagram.com", "x.com", "twitter.com", "linkedin.com",
            "live.com", "office.com", "microsoft.com", "whatsapp.com", "telegram.org", "slack.com", "discord.com", "github.com",
            "reddit.com", "amazon.com", "netflix.com", "spotify.com", "zoom.us", "yahoo.com", "proton.me", "icloud.com"
        };

        public static string Rate(string domain)
        {
            if (string.IsNullOrEmpty(domain)) return "Unknown";
            if (KnownFine.Any(k => domain.Equals(k, StringComparison.OrdinalIgnoreCase) || domain.EndsWith("." + k, StringComparison.OrdinalIgnoreCase))) return "Looks fine";
            if (SpamTlds.Any(t => domain.EndsWith(t, StringComparison.OrdinalIgnoreCase))
                || SpamWords.Any(w => domain.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)) return "Spam";
            return "Unknown";
        }

        /// <summary>The words for a permission kind, as the list shows them.</summary>
        public string KindWords(string kind)
        {
            return Loc.T(kind == KindBlock ? "Secure.Notifications.Kind.Block" : "Secure.Notifications.Kind.Allow");
        }

        /// <summary>The browsers (names) that are running now.</summary>
        public static HashSet<string> IsRunning()
        {
            var running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var b in BrowserCatalog.All)
            {
                var ps = Process.GetProcessesByName(b.ProcessName);
                if (ps.Length > 0) running.Add(b.Name);
                foreach (var p in ps) p.Dispose();
            }
            return running;
        }

        /// <summary>
        /// The notification permissions of every browser profile. localAppData and roamingAppData
        /// replace the user's folders when given; Firefox is read only when firefox is true.
        /// </summary>
        public List<NotificationSite> Read(string localAppData, string roamingAppData, bool firefox)
        {
            var sites = new List<NotificationSite>();
            foreach (var def in BrowserCatalog.All.Where(b => !b.Mail && (b.Engine == BrowserEngine.Chromium || firefox && b.Id == "firefox")))
            {
                foreach (var profile in BrowserInstalls.Profiles(def, def.DataPathIn(localAppData, roamingAppData)))
                {
                    try
                    {
                        if (def.Engine == BrowserEngine.Chromium) ReadChromium(def.Name, profile, sites);
                        else ReadFirefox(def.Name, profile, sites);
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is JsonException || e is SQLiteException) { }
                }
            }
            return sites;
        }

        static void ReadChromium(string browser, string profile, List<NotificationSite> into)
        {
            var exceptions = Exceptions(JObject.Parse(File.ReadAllText(Path.Combine(profile, "Preferences"))));
            if (exceptions == null) return;
            foreach (var p in exceptions.Properties())
            {
                // "https://site.example:443,*" → site.example; setting 1 allows, 2 blocks.
                string origin = p.Name, host = origin.Split(',')[0];
                Uri uri;
                string domain = Uri.TryCreate(host, UriKind.Absolute, out uri) ? uri.Host : host;
                int setting = (int?)p.Value["setting"] ?? 0;
                if (setting != 1 && setting != 2) continue;
                into.Add(new NotificationSite { Browser = browser, Profile = profile, Origin = origin, Domain = domain, Kind = setting == 1 ? KindAllow : KindBlock, Rating = Rate(domain) });
            }
        }

        static JObject Exceptions(JObject prefs) => prefs.SelectToken("profile.content_settings.exceptions.notifications") as JObject;

        static void ReadFirefox(string browser, string profile, List<NotificationSite> into)
        {
            string db = Path.Combine(profile, "permissions.sqlite");
            if (!File.Exists(db)) return;
            using (var conn = new SQLiteConnection("Data Source=" + db + "; Version=3; Read Only=True;"))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand("SELECT origin, permission FROM moz_perms WHERE type = @type", conn))
                {
                    cmd.Parameters.AddWithValue("@type", "desktop-notification");
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            string origin = r.GetString(0);
                            Uri uri;
                            string domain = Uri.TryCreate(origin, UriKind.Absolute, out uri) ? uri.Host : origin;
                            // Firefox keeps 1 for allow and 2 for block.
                            into.Add(new NotificationSite { Browser = browser, Profile = profile, Origin = origin, Domain = domain,
                                Kind = r.GetInt32(1) == 1 ? KindAllow : KindBlock, Rating = Rate(domain) });
                        }
                }
            }
        }

        /// <summary>Takes the site's permission away; false with why set when its browser is open or the file cannot be changed.</summary>
        public bool Remove(NotificationSite site, RescueCenter rescue, ref string why)
        {
            if (site == null) return false;
            if (IsRunning().Contains(site.Browser))
            {
                why = Loc.F("Secure.Notifications.CloseBrowser", site.Browser);
                return false;
            }
            bool chromium = BrowserCatalog.ByName(site.Browser)?.Engine != BrowserEngine.Gecko;
            string file = Path.Combine(site.Profile, chromium ? "Preferences" : "permissions.sqlite");
            RescueTransaction tx = null;
            try
            {
                tx = rescue?.Begin("notifications", RescueTitle.Of("Secure.Notifications.RescueTitle"));
                tx?.How(site.Domain + " · " + site.Browser);
                tx?.KeepFile(file);
                if (chromium)
                {
                    var prefs = JObject.Parse(File.ReadAllText(file));
                    Exceptions(prefs)?.Remove(site.Origin);
                    File.WriteAllText(file, prefs.ToString(Formatting.None));
                }
                else
                    using (var conn = new SQLiteConnection("Data Source=" + file + "; Version=3;"))
                    {
                        conn.Open();
                        using (var cmd = new SQLiteCommand("DELETE FROM moz_perms WHERE type = @type AND origin = @origin", conn))
                        {
                            cmd.Parameters.AddWithValue("@type", "desktop-notification");
                            cmd.Parameters.AddWithValue("@origin", site.Origin);
                            cmd.ExecuteNonQuery();
                        }
                    }
                tx?.Commit();
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is JsonException || e is SQLiteException)
            {
                tx?.Discard();
                why = Loc.F("Secure.Notifications.CouldNotRemove", site.Domain, e.Message);
                return false;
            }
        }

        /// <summary>Takes away the permission of kind ("allow", or its words as listed) that the domain has in the browser; running lists the browsers open now.</summary>
        public bool RemovePermission(string domain, string browser, string kind, HashSet<string> running)
        {
            if (running != null && running.Contains(browser)) return false;
            string why = null;
            bool any = false;
            var rescue = new RescueCenter();
            foreach (var site in Read(null, null, true).Where(s => s.Domain == domain && s.Browser == browser && (kind == null || s.Kind == kind || KindWords(s.Kind) == kind)))
                any |= Remove(site, rescue, ref why);
            return any;
        }
    }
}
