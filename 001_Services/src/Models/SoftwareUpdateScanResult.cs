/* What a software-updates check found: where it stands, why it has no list when it has none, the
   programs with a newer version, the Windows updates waiting, and which checker answered (Via:
   "winget", "none", "skipped"). NotChecked is the result of a check that could not run. */
using System;
using System.Collections.Generic;
using Services.Localization;
using Services.SoftwareUpdater;

namespace Services.Models
{
    public class SoftwareUpdateScanResult
    {
        public SoftwareScanState State { get; set; }
        public SoftwareScanReason Reason { get; set; }
        public string Via { get; set; }
        public List<SoftwareUpdate> Updates { get; set; } = new List<SoftwareUpdate>();
        public List<WindowsUpdateItem> Windows { get; set; } = new List<WindowsUpdateItem>();
        /// <summary>How many Windows updates wait to be installed; null when there is no list.</summary>
        public int? WindowsWaiting => Windows?.Count;
        /// <summary>Other programs were checked even though this check has no list.</summary>
        public bool HasOtherFindings { get; set; }

        public string ReasonText => Loc.T("Scan.Results.Software.Reason." + Reason);

        public static SoftwareUpdateScanResult NotChecked(SoftwareScanReason reason, string via)
        {
            return new SoftwareUpdateScanResult { State = SoftwareScanState.Failed, Reason = reason, Via = via };
        }
    }

    public class SoftwareUpdateScanResultEventArgs : EventArgs
    {
        public SoftwareUpdateScanResultEventArgs(SoftwareUpdateScanResult result)
        {
            Result = result;
        }

        public SoftwareUpdateScanResult Result { get; }
    }
}
