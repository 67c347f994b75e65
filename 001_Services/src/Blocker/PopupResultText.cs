/*
 * The short texts an alert popup shows after the user chose, before it closes: what the Spyware
 * Blocker did with the answer, what happened to a camera user or a changed browser extension, and
 * the texts of the popups that open DraleRel or decide about monitoring software.
 */
using Services.Localization;

namespace Services.Blocker
{
    public static class PopupResultText
    {
        public static string OpeningDraleRel => Loc.T("Alerts.Result.OpeningDraleRel");

        public static string OpenFailed => Loc.T("Alerts.Result.OpenFailed");

        public static string MonitoringRemove => Loc.T("Alerts.Result.MonitoringRemove");

        public static string MonitoringNotNow => Loc.T("Alerts.Result.MonitoringNotNow");

        public static string CameraAllowed(string app) => Loc.F("Alerts.Result.CameraAllowed", app);

        public static string CameraBlocked(string app, string device, bool blocked)
            => Loc.F(blocked ? "Alerts.Result.CameraBlocked" : "Alerts.Result.CameraNotBlocked", app, (device ?? "").ToLowerInvariant());

        public static string ExtensionKept(string name) => Loc.F("Alerts.Result.ExtensionKept", name);

        /// <summary>found is false when the extension was not there any more; message says why a removal failed.</summary>
        public static string ExtensionRemoved(string name, bool found, bool removed, string message)
        {
            if (!found) return Loc.F("Alerts.Result.ExtensionGone", name);
            if (removed) return Loc.F("Result.Removed", name);
            var text = Loc.F("Alerts.Result.ExtensionNotRemoved", name);
            return string.IsNullOrEmpty(message) ? text : text + " " + message;
        }

        /// <summary>How long the result stays up: longer when it tells of more than one thing.</summary>
        public static int DisplayMs(BlockerAlertAnswer answer)
        {
            return answer != null && (answer.RemoveProgram || answer.TurnOffLockMode) ? 4000 : 3000;
        }

        /// <summary>What the service did with the answer; without a result the answer was sent but not confirmed.</summary>
        public static string ForBlocker(string reason, BlockerAlertAnswer answer, BlockerAlertResult result, string file)
        {
            if (result == null) return Loc.F("Alerts.Result.Blocker.NoResult", file);
            if (!string.IsNullOrEmpty(result.Error)) return Loc.F("Alerts.Result.Blocker.Failed", file, result.Error);
            if (result.Removed) return Loc.F("Result.Removed", file);
            if (result.Allowed)
            {
                if (answer != null && answer.TurnOffLockMode) return Loc.F("Alerts.Result.Blocker.AllowedLockModeOff", file);
                if (reason == "Lock Mode") return Loc.F("Alerts.Result.Blocker.AllowedLockModeOn", file);
                return Loc.F(answer != null && answer.Remember ? "Alerts.Result.Blocker.AllowedAlways" : "Alerts.Result.Blocker.Allowed", file);
            }
            if (result.Stopped || answer != null && !answer.Allow)
                return Loc.F(answer != null && answer.Remember ? "Alerts.Result.Blocker.BlockedAlways" : "Alerts.Result.Blocker.Blocked", file);
            return Loc.F("Alerts.Result.Blocker.NoResult", file);
        }
    }
}
