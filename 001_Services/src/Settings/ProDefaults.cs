/* The settings a copy gets once per licence when it turns Pro: the schedule mode, auto-update
   and the blocker. The licence is named by an id made from its code, so the marker that records
   "applied" holds no code. */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Services.Settings
{
    public class ProDefaults
    {
        public class Plan
        {
            public bool Skip { get; set; }
            public string Why { get; set; }
            public string ScheduleMode { get; set; }
            public bool KeepAutoUpdateOff { get; set; }
            public bool TurnOnBlocker { get; set; }
        }

        /// <summary>The id of the licence behind a code (spaces, dashes and case do not count); null without a code.</summary>
        public static string LicenseId(string activationCode)
        {
            if (String.IsNullOrWhiteSpace(activationCode))
                return null;
            var normal = new StringBuilder();
            foreach (var c in activationCode)
                if (Char.IsLetterOrDigit(c))
                    normal.Append(Char.ToUpperInvariant(c));
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(normal.ToString()));
                return BitConverter.ToString(hash, 0, 8).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>An install that is already Pro at start and has no marker gets marked, so nothing changes under the user.</summary>
        public static bool MarkExistingInstall(string applied, bool alreadyPro)
        {
            return alreadyPro && String.IsNullOrEmpty(applied);
        }

        /// <summary>
        /// Decides once per licence. A copy with no licence id, or one whose defaults were already
        /// applied for this licence, is skipped. Otherwise a schedule the user made stays custom,
        /// auto-update the user turned off stays off, and the blocker is turned on only when its
        /// flag is on and it was never configured.
        /// </summary>
        public static Plan Decide(string applied, string license, string scheduleMode, bool schedulingSet, bool? blockerOn, bool blockerFlagOn, string autoUpdate)
        {
            if (String.IsNullOrEmpty(license))
                return new Plan { Skip = true, Why = "no licence code on this PC: skipped" };
            if (applied == license)
                return new Plan { Skip = true, Why = "already applied for this licence: skipped" };

            bool custom = scheduleMode == "custom" || (scheduleMode != "auto" && schedulingSet);
            bool autoUpdateOff = autoUpdate != null && !ProductKey.ToBool(autoUpdate, true);
            var plan = new Plan
            {
                ScheduleMode = custom ? "custom" : "auto",
                KeepAutoUpdateOff = autoUpdateOff,
                TurnOnBlocker = blockerFlagOn && !blockerOn.HasValue
            };
            plan.Why = "schedule " + plan.ScheduleMode + (custom ? " (own schedule kept)" : " (recommended)")
                       + ", auto-update " + (autoUpdateOff ? "left off" : "on")
                       + ", blocker " + (plan.TurnOnBlocker ? "turned on" : blockerOn.HasValue ? "left as set" : "flag off");
            return plan;
        }
    }
}
