/* What installing optional drivers did: each driver's outcome (with the error text when it did
   not take), how many were installed, whether a restart is needed and a restore point was made,
   and notes for the user. */
using System.Collections.Generic;

namespace Services.DriversUpdater
{
    public class OptionalDriverInstallReport
    {
        public List<OptionalDriverInstallResult> Results { get; } = new List<OptionalDriverInstallResult>();
        public List<string> Notes { get; } = new List<string>();
        public long Installed { get; set; }
        public bool RebootRequired { get; set; }
        public bool RestorePointCreated { get; set; }
    }

    public class OptionalDriverInstallResult
    {
        public OptionalDriver Driver { get; set; }
        public DriverInstallOutcome Outcome { get; set; }
        public string Error { get; set; }
    }

    public enum DriverInstallOutcome
    {
        Installed,
        Updated,
        NotOffered,
        DownloadFailed,
        Failed
    }
}
