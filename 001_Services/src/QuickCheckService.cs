/*
 * Cleans the ticked findings of the spyware quick check: a finding that is a file is moved into
 * the quarantine (which the Rescue Center lists and can put back); a finding that names no file
 * is left for the user, with its place as the detail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Services.Antispyware;
using Services.Localization;
using Services.Models;
using Services.QuickCheck;
using Services.Rescue;

namespace Services
{
    public class QuickCheckService
    {
        public class Outcome
        {
            public QuickFinding Finding { get; set; }
            public FixResult Result { get; set; }
        }

        private readonly QuarantineService _quarantine;

        public QuickCheckService() : this(QuarantineService.Default) { }

        public QuickCheckService(QuarantineService quarantine)
        {
            _quarantine = quarantine;
        }

        /// <summary>One outcome per finding, in the order given.</summary>
        public List<Outcome> CleanChecked(IEnumerable<QuickFinding> findings, RescueCenter rescue)
        {
            var outcomes = new List<Outcome>();
            foreach (var f in findings)
            {
                FixResult r;
                try { r = Clean(f); }
                catch (Exception e) { r = FixResult.Not(CleanSkipReason.Runner, e.Message); }
                outcomes.Add(new Outcome { Finding = f, Result = r });
            }
            return outcomes;
        }

        private FixResult Clean(QuickFinding f)
        {
            if (string.IsNullOrEmpty(f.Path)) return FixResult.Not(CleanSkipReason.ManualRemoval, f.Place ?? f.Detail);
            if (!File.Exists(f.Path)) return FixResult.Not(CleanSkipReason.AlreadyClean);
            if (!_quarantine.Quarantine(f.Path, f.Threat ?? f.Name))
                return FixResult.Not(CleanSkipReason.InUse, Loc.T("Scan.Clean.QuickCheck.InUse"));
            var r = FixResult.Ok();
            r.Note = Loc.F("Scan.Clean.QuickCheck.Quarantined", f.Name);
            return r;
        }
    }
}
