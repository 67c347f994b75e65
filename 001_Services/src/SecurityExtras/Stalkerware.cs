/* Stalkerware: monitoring apps someone installs to watch a PC's user. Tells whether a threat name is one, and gives the alert's texts. */
using System;
using System.Linq;
using Services.Localization;

namespace Services.SecurityExtras
{
    public static class Stalkerware
    {
        // Words in the names threat definitions give monitoring apps and spy tools.
        static readonly string[] Names =
        {
            "stalkerware", "monitor", "keylogger", "spyagent", "spy agent", "refog", "flexispy", "mspy", "spyrix",
            "webwatcher", "hoverwatch", "kidlogger", "realtime-spy", "realtime spy", "ardamax", "actual keylogger",
            "revealer", "spytech", "netvizor", "pc pandora", "spector", "winspy", "family keylogger"
        };

        public static string Title => Loc.T("Alerts.Monitoring.Title");
        public static string Body => Loc.T("Alerts.Monitoring.Body");
        public static string Safety => Loc.T("Alerts.Monitoring.Safety");
        public static string PrivacyLine => Loc.T("Alerts.Monitoring.Privacy");

        public static bool IsMonitoring(string threatName)
        {
            return !string.IsNullOrEmpty(threatName) && Names.Any(n => threatName.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
