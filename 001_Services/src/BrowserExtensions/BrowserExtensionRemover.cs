/*
 * Removes a browser extension from its profile: the extension's folder or package goes, and its
 * entry leaves the profile's settings; copies go to the Rescue Center first.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Services.Browsers;
using Services.Localization;
using Services.Rescue;

namespace Services.BrowserExtensions
{
    public class BrowserExtensionRemover
    {
        public class Result
        {
            public bool Done { get; set; }
            public string Message { get; set; }
        }

        public RescueCenter Rescue { get; set; }
        /// <summary>The rescue record is titled as a startup-table change rather than a removal.</summary>
        public bool StartupTitle { get; set; }

        public Result Remove(BrowserExtension e)
        {
            var def = BrowserCatalog.ByName(e.Browser);
            if (BrowserExtensionToggler.IsRunning(def))
                return new Result { Message = Loc.F("Optimize.Startup.Browser.CloseFirst", e.Browser) };

            RescueTransaction t = null;
            try { t = Rescue?.Begin(StartupTitle ? "startup" : "extensions", e.Name); } catch (Exception) { }
            try
            {
                if (def?.Engine == BrowserEngine.Gecko)
                    RemoveGecko(e, t);
                else
                    RemoveChromium(e, t);
                t?.How("removed");
                t?.Commit();
            }
            catch (Exception)
            {
                t?.Discard();
                throw;
            }
            return new Result { Done = true, Message = Loc.F("Optimize.Startup.Browser.Removed", e.Name, e.Browser) };
        }

        private static void RemoveChromium(BrowserExtension e, RescueTransaction t)
        {
            foreach (var name in new[] { "Preferences", "Secure Preferences" })
            {
                var file = Path.Combine(e.ProfilePath, name);
                if (!File.Exists(file)) continue;
                var root = JObject.Parse(File.ReadAllText(file));
                if (!(root.SelectToken("extensions.settings") is JObject s) || s[e.Id] == null) continue;
                t?.KeepFile(file);
                s.Remove(e.Id);
                File.WriteAllText(file, root.ToString(Newtonsoft.Json.Formatting.None));
            }
            if (e.Path != null && Directory.Exists(e.Path))
            {
                if (t != null)
                    foreach (var f in Directory.GetFiles(e.Path, "*", SearchOption.AllDirectories)) t.Note(f, "removed");
                Directory.Delete(e.Path, true);
            }
        }

        private static void RemoveGecko(BrowserExtension e, RescueTransaction t)
        {
            var file = Path.Combine(e.ProfilePath, "extensions.json");
            if (File.Exists(file))
            {
                var root = JObject.Parse(File.ReadAllText(file));
                if (root["addons"] is JArray addons)
                {
                    var hit = addons.OfType<JObject>().FirstOrDefault(a => (string)a["id"] == e.Id);
                    if (hit != null)
                    {
                        t?.KeepFile(file);
                        hit.Remove();
                        File.WriteAllText(file, root.ToString(Newtonsoft.Json.Formatting.None));
                    }
                }
            }
            if (e.Path != null && File.Exists(e.Path))
            {
                t?.KeepFile(e.Path);
                File.Delete(e.Path);
            }
        }
    }
}
