/*
 * The outcome of updating one program: the updater's status, exit code and message, and whether
 * the installed version was checked afterwards.
 */
using Services.Interfaces.SoftwareUpdater;

namespace Services.Models
{
    public class SoftwareUpdateResult
    {
        public SoftwareUpdateStatus Status { get; set; }
        public int ExitCode { get; set; }
        public string Message { get; set; }
        public string DownloadUrl { get; set; }
        /// <summary>The version the program reports after the update, when it was read.</summary>
        public string ReportedVersion { get; set; }
        public UpdateVerification Verification { get; set; }

        public bool Succeeded => Status == SoftwareUpdateStatus.OK || Status == SoftwareUpdateStatus.RestartRequired;

        /// <summary>Succeeded, and the installed version afterwards is the one expected.</summary>
        public bool Confirmed => Succeeded && Verification == UpdateVerification.Verified;
    }
}
