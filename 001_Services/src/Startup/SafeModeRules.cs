/*
 * The wording of safe mode: the banner and its buttons, the line shown on a scan that safe mode
 * turns off, and the report text the user can send about the crashed starts.
 */
using System.Collections.Generic;
using Services.Localization;

namespace Services.Startup
{
    public static class SafeModeRules
    {
        /// <summary>The features whose scans stay off in safe mode.</summary>
        public static HashSet<string> ScanFeatures { get; } = new HashSet<string> { "scan", "dupfinder", "missingdlls", "extensions" };

        public static string BannerText => Loc.T("SafeMode.Banner");
        public static string SendReportButton => Loc.T("SafeMode.SendReport");
        public static string RestartButton => Loc.T("SafeMode.Restart");

        public static string ScanOffText(bool filesRebuilt)
        {
            return filesRebuilt ? Loc.T("SafeMode.ScanOffRebuilt") : Loc.T("SafeMode.ScanOff");
        }

        /// <summary>The text put into the help form when the user reports the crashed starts.</summary>
        public static string ReportMessage(int crashedStarts, List<string> stages, bool filesRebuilt)
        {
            var where = stages == null || stages.Count == 0 ? "?" : string.Join(" | ", stages);
            return Loc.F("SafeMode.ReportMessage", crashedStarts, where)
                 + (filesRebuilt ? " " + Loc.T("SafeMode.ReportRebuilt") : "");
        }
    }
}
