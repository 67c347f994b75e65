/*
 * Turns a browser extension off or on by writing its state into the profile's own settings
 * (Chromium: state and disable_reasons under extensions.settings), after keeping a copy in the
 * Rescue Center. Policy-installed extensions and running browsers are refused with a reason.
 */
using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using Services.Browsers;
using Services.Localization;
using Services.Rescue;

namespace Services.BrowserExtensions
{
    public class BrowserExtensionToggler
    {
        /// <summary>Chromium's disable reason for "turned off by the user".</summary>
        public const int DisableReasonUserAction = 1;

        public RescueCenter Rescue { get; set; }

        /// <summary>Why the switch cannot be used for this extension, or null when it can.</summary>
        public static string CantToggleReason(BrowserExtension e, bool allowed)
        {
            if (e.ForcedByPolicy)
                return Loc.F("Optimize.Startup.Browser.ForcedByPolicy", e.Name);
            var def = BrowserCatalog.ByName(e.Browser);
            // A policy blocklist of "*" blocks everything the allowlist does not name.
            if (!allowed && def != null && BrowserExtensionsService.UpdateBlockedIds(e.Browser).Contains("*"))
                return Loc.F("Optimize.Startup.Browser.BlockedByPolicy", e.Name, e.Browser);
            return null;
        }

        /// <summary>Whether the browser's rows get a switch and a delete button.</summary>
        public static void Controls(BrowserDef def, out bool hasSwitch, out bool hasDelete)
        {
            hasSwitch = def == null || def.CanSwitch;
            hasDelete = def == null || def.CanRemove;
        }

        /// <summary>Whether the PC is joined to a domain, so policies come from an organization.</summary>
        public static bool IsManagedPc()
        {
            return !string.Equals(Environment.UserDomainName, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        public static string PolicyRemoveNote(BrowserExtension e, bool managed)
        {
            return Loc.F(managed ? "Optimize.Startup.Browser.PolicyRemoveNoteManaged" : "Optimize.Startup.Browser.PolicyRemoveNoteLocal", e.Name, e.Browser);
        }

        /// <summary>Whether a browser process runs, so its settings files must not be written.</summary>
        public static bool IsRunning(BrowserDef def)
        {
            if (def?.ProcessName == null) return false;
            try { return Process.GetProcessesByName(def.ProcessName).Length > 0; }
            catch (Exception) { return false; }
        }

        /// <summary>Turns the extension off (off true) or on; null when done, else the message to show.</summary>
        public string SetOff(BrowserExtension e, bool off, out bool byPolicy)
        {
            byPolicy = false;
            if (e.ForcedByPolicy)
            {
                byPolicy = true;
                return Loc.F("Optimize.Startup.Browser.ForcedByPolicy", e.Name);
            }
            var def = BrowserCatalog.ByName(e.Browser);
            if (def != null && (!def.CanSwitch || def.Engine == BrowserEngine.Gecko))
                return Loc.F("Optimize.Startup.Browser.RatingOnlyNote", e.Browser, def.ExtensionsPage);
            if (IsRunning(def))
                return Loc.F("Optimize.Startup.Browser.CloseFirst", e.Browser);

            var file = BrowserExtensionsService.ChromiumSettingsFile(e.ProfilePath, e.Id);
            var root = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
            var settings = (root["extensions"] as JObject ?? (JObject)(root["extensions"] = new JObject()));
            var all = settings["settings"] as JObject ?? (JObject)(settings["settings"] = new JObject());
            var entry = all[e.Id] as JObject ?? (JObject)(all[e.Id] = new JObject());
            int reasons = (int?)entry["disable_reasons"] ?? 0;
            reasons = off ? reasons | DisableReasonUserAction : reasons & ~DisableReasonUserAction;
            entry["disable_reasons"] = reasons;
            if (entry["state"] != null || off) entry["state"] = reasons == 0 ? 1 : 0;

            RescueTransaction t = null;
            try { t = Rescue?.Begin("extensions", e.Name); } catch (Exception) { }
            try
            {
                if (t != null && File.Exists(file)) t.KeepFile(file);
                File.WriteAllText(file, root.ToString(Newtonsoft.Json.Formatting.None));
                t?.How(off ? "off" : "on");
                t?.Commit();
            }
            catch (Exception)
            {
                t?.Discard();
                throw;
            }
            e.Enabled = reasons == 0;
            return null;
        }
    }
}
