/* Which known browsers have a data folder on this PC, and their profiles. */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Services.Browsers;

namespace Services.BrowserExtensions
{
    public static class BrowserInstalls
    {
        /// <summary>Names of the installed browsers, in catalog order.</summary>
        public static List<string> All => Installed();

        public static List<string> Installed()
        {
            return BrowserCatalog.All.Where(b => Directory.Exists(b.DataPath)).Select(b => b.Name).ToList();
        }

        /// <summary>Whether the browser has more than one profile.</summary>
        public static bool ManyProfiles(string browser)
        {
            var def = BrowserCatalog.ByName(browser);
            if (def == null) return false;
            try { return Profiles(def, def.DataPath).Count > 1; }
            catch (Exception) { return false; }
        }

        /// <summary>The profile folders below a browser's data folder.</summary>
        public static List<string> Profiles(BrowserDef def, string dataPath)
        {
            if (!Directory.Exists(dataPath)) return new List<string>();
            if (def.OperaLayout) return new List<string> { dataPath };
            if (def.Engine == BrowserEngine.Gecko)
                return Directory.GetDirectories(dataPath).Where(d => File.Exists(Path.Combine(d, "prefs.js")) || File.Exists(Path.Combine(d, "extensions.json"))).ToList();
            return Directory.GetDirectories(dataPath).Where(d => File.Exists(Path.Combine(d, "Preferences"))).ToList();
        }
    }
}
