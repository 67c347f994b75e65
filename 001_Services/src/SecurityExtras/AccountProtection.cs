/*
 * Account protection after a password stealer: which browsers keep saved passwords and for which
 * sites, the browsers' password pages, signing out everywhere (the profiles' cookies are deleted
 * while the browser is closed), the recovery checklist's ticks, and whether a threat name is a
 * password stealer. The browsers' databases are read from a copy, so an open browser does not lock
 * them.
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
using Services.Definitions;
using Services.Localization;

namespace Services.SecurityExtras
{
    public class AccountProtection
    {
        // Words in the names threat definitions give password and cookie stealers.
        static readonly string[] Stealers =
        {
            "stealer", "redline", "raccoon", "vidar", "lumma", "stealc", "agenttesla", "agent tesla", "formbook", "azorult",
            "risepro", "rhadamanthys", "mars stealer", "metastealer", "predator the thief", "pony", "lokibot", "pws", "passwordsteal"
        };

        static readonly Dictionary<string, string> PasswordPages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "chrome", "chrome://password-manager/passwords" }, { "msedge", "edge://wallet/passwords" },
            { "brave", "brave://password-manager/passwords" }, { "firefox", "about:logins" }, { "librewolf", "about:logins" }
        };

        static string ChecklistFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.APP_DATA_FOLDER, "account-checklist.json");

        public static bool IsPasswordStealer(string threatName)
        {
            return !string.IsNullOrEmpty(threatName) && Stealers.Any(s => threatName.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public static bool IsInstalled(string browser)
        {
            var def = BrowserCatalog.ByName(browser);
            return def != null && Directory.Exists(def.DataPath);
        }

        /// <summary>Each browser's saved passwords; localAppData and roamingAppData replace the user's folders when given.</summary>
        public static List<BrowserAccounts> Read(string localAppData, string roamingAppData)
        {
            var all = new List<BrowserAccounts>();
            foreach (var def in Browsers())
            {
                var acc = new BrowserAccounts { Browser = def.Name, Profiles = BrowserInstalls.Profiles(def, def.DataPathIn(localAppData, roamingAppData)) };
                var sites = new List<string>();
                try
                {
                    foreach (var profile in acc.Profiles)
                        if (def.Engine == BrowserEngine.Gecko) sites.AddRange(FirefoxLogins(profile));
                        else sites.AddRange(Query(Path.Combine(profile, "Login Data"), "SELECT origin_url FROM logins WHERE blacklisted_by_user = 0"));
                    acc.SavedPasswords = sites.Count;
                    acc.PasswordSites = sites.Select(Host).Where(h => h.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(h => h).ToList();
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is SQLiteException || e is JsonException)
                {
                    acc.SavedPasswords = -1;
                    acc.Note = Loc.T("Secure.Account.CouldNotRead");
                }
                all.Add(acc);
            }
            return all;
        }

        /// <summary>The sites that keep cookies in the browsers, without a leading dot, sorted.</summary>
        public static List<string> CookieSites(string localAppData, string roamingAppData)
        {
            var hosts = new List<string>();
            foreach (var def in Browsers())
                foreach (var profile in BrowserInstalls.Profiles(def, def.DataPathIn(localAppData, roamingAppData)))
                    foreach (var db in CookieFiles(def, profile).Where(File.Exists))
                        hosts.AddRange(Query(db, def.Engine == BrowserEngine.Gecko ? "SELECT host FROM moz_cookies" : "SELECT host_key FROM cookies"));
            return hosts.Select(h => h.TrimStart('.').ToLowerInvariant()).Where(h => h.Length > 0).Distinct().OrderBy(h => h).ToList();
        }

        public static bool OpenPasswordPage(string browser)
        {
            var def = BrowserCatalog.ByName(browser);
            if (def == null) return false;
            string page;
            if (!PasswordPages.TryGetValue(def.ProcessName, out page)) page = def.Engine == BrowserEngine.Gecko ? "about:logins" : "chrome://settings/passwords";
            try
            {
                using (Process.Start(new ProcessStartInfo(def.ProcessName + ".exe", page) { UseShellExecute = true })) { }
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Deletes each closed browser's cookies, which signs it out of every site; one line per browser.</summary>
        public List<string> SignOutEverywhere(IEnumerable<BrowserAccounts> browsers)
        {
            var results = new List<string>();
            foreach (var b in browsers)
            {
                var def = BrowserCatalog.ByName(b.Browser);
                if (def == null) continue;
                var open = Process.GetProcessesByName(def.ProcessName);
                foreach (var p in open) p.Dispose();
                if (open.Length > 0) { results.Add(Loc.F("Secure.Account.CloseFirst", b.Browser)); continue; }
                try
                {
                    foreach (var profile in b.Profiles)
                        foreach (var db in CookieFiles(def, profile))
                            foreach (var f in new[] { db, db + "-journal", db + "-wal", db + "-shm" })
                                if (File.Exists(f)) File.Delete(f);
                    results.Add(Loc.F("Secure.Account.SignedOut", b.Browser));
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    results.Add(Loc.F("Secure.Account.SignOutFailed", b.Browser, e.Message));
                }
            }
            return results;
        }

        public static List<string> LoadChecklist()
        {
            try { return File.Exists(ChecklistFile) ? JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(ChecklistFile)) ?? new List<string>() : new List<string>(); }
            catch (Exception e) when (e is IOException || e is JsonException) { return new List<string>(); }
        }

        public static void SaveChecklist(List<string> done)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ChecklistFile));
            File.WriteAllText(ChecklistFile, JsonConvert.SerializeObject(done.Distinct().ToList()));
        }

        static IEnumerable<BrowserDef> Browsers() => BrowserCatalog.All.Where(b => !b.Mail);

        static IEnumerable<string> CookieFiles(BrowserDef def, string profile)
        {
            if (def.Engine == BrowserEngine.Gecko) return new[] { Path.Combine(profile, "cookies.sqlite") };
            return new[] { Path.Combine(profile, "Network", "Cookies"), Path.Combine(profile, "Cookies") };
        }

        static IEnumerable<string> FirefoxLogins(string profile)
        {
            string file = Path.Combine(profile, "logins.json");
            if (!File.Exists(file)) return Enumerable.Empty<string>();
            return (JObject.Parse(File.ReadAllText(file))["logins"] as JArray ?? new JArray()).Select(l => (string)l["hostname"] ?? "").ToList();
        }

        /// <summary>The first column of every row, read from a copy of the database; none when the file is missing.</summary>
        static List<string> Query(string db, string sql)
        {
            var rows = new List<string>();
            if (!File.Exists(db)) return rows;
            string copy = Path.Combine(Path.GetTempPath(), "draleRel-" + Guid.NewGuid().ToString("N") + ".db");
            File.Copy(db, copy, true);
            try
            {
                using (var conn = new SQLiteConnection("Data Source=" + copy + "; Version=3; Read Only=True;"))
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand(sql, conn))
                    using (var r = cmd.ExecuteReader())
                        while (r.Read()) rows.Add(r.IsDBNull(0) ? "" : Convert.ToString(r.GetValue(0)));
                }
            }
            finally
            {
                SQLiteConnection.ClearAllPools();
                try { File.Delete(copy); } catch (IOException) { }
            }
            return rows;
        }

        static string Host(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && !string.IsNullOrEmpty(uri.Host) ? uri.Host.ToLowerInvariant() : "";
        }
    }
}
