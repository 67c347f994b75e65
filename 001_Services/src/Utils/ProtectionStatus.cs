/*
 * The home screen's protection status: from the edition, the licence check, the three blocker
 * signals (saved setting, server kill switch, service running) and the definitions' age it works out
 * the overall level and the list of problems, each with the fix its button runs.
 */
using System;
using System.Collections.Generic;
using Services.Localization;

namespace Services.Utils
{
    public static class ProtectionStatus
    {
        /// <summary>What a problem's button does.</summary>
        public enum Fix { EnableProtection, UpdateDefinitions, Activate, Protect }

        /// <summary>The overall result, in the same order as the home screen's status.</summary>
        public enum Level { Unprotected, PartiallyProtected, Protected }

        /// <summary>Definitions older than this count as out of date.</summary>
        public static readonly TimeSpan MaxDefinitionsAge = TimeSpan.FromDays(7);

        public class Inputs
        {
            public bool IsPro { get; set; }
            /// <summary>Pro, but the licence server has not confirmed the licence for too long.</summary>
            public bool LicenseUnverified { get; set; }
            /// <summary>The user's saved blocker setting; null when it could not be read.</summary>
            public bool? BlockerSettingOn { get; set; }
            /// <summary>The server-side switch for the blocker feature; off means it is withdrawn.</summary>
            public bool BlockerKillSwitchOn { get; set; }
            public bool BlockerServiceRunning { get; set; }
            public DefinitionsHealth.Record Definitions { get; set; }
        }

        public class Issue
        {
            public string Text { get; set; }
            public string Button { get; set; }
            public Fix Fix { get; set; }
        }

        public class Result
        {
            public Level Level { get; set; }
            public List<Issue> Issues { get; set; } = new List<Issue>();
        }

        /// <summary>
        /// Free is unprotected with one problem, the upgrade. For Pro, protection turned off makes it
        /// unprotected; a stopped service, an unverified licence or old definitions each add a problem
        /// and make it partly protected. A blocker withdrawn by the server is no problem of the user's.
        /// </summary>
        public static Result Evaluate(Inputs inputs, DateTime nowUtc)
        {
            var result = new Result { Level = Level.Protected };
            if (!inputs.IsPro)
            {
                result.Level = Level.Unprotected;
                result.Issues.Add(Make("Home.Status.Issue.Free", "Home.Status.Fix.Protect", Fix.Protect));
                return result;
            }
            if (inputs.LicenseUnverified)
            {
                result.Level = Level.PartiallyProtected;
                result.Issues.Add(Make("Home.Status.Issue.License", "Home.Status.Fix.Activate", Fix.Activate));
            }
            if (inputs.BlockerKillSwitchOn)
            {
                if (inputs.BlockerSettingOn == false)
                {
                    result.Level = Level.Unprotected;
                    result.Issues.Add(Make("Home.Status.Issue.ProtectionOff", "Home.Status.Fix.TurnOn", Fix.EnableProtection));
                }
                else if (!inputs.BlockerServiceRunning)
                {
                    if (result.Level == Level.Protected) result.Level = Level.PartiallyProtected;
                    result.Issues.Add(Make("Home.Status.Issue.ServiceStopped", "Home.Status.Fix.TurnOn", Fix.EnableProtection));
                }
            }
            var current = inputs.Definitions?.LastCurrentUtc;
            if (!current.HasValue || nowUtc - current.Value > MaxDefinitionsAge)
            {
                if (result.Level == Level.Protected) result.Level = Level.PartiallyProtected;
                result.Issues.Add(Make("Home.Status.Issue.Definitions", "Home.Status.Fix.Update", Fix.UpdateDefinitions));
            }
            return result;
        }

        private static Issue Make(string textKey, string buttonKey, Fix fix)
        {
            return new Issue { Text = Loc.T(textKey), Button = Loc.T(buttonKey), Fix = fix };
        }
    }
}
