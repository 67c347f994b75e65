/* The software updater: checks the installed programs for newer versions (reporting each
   finished check through ScanResult) and updates one program (by its row, or by its package id for the status alone). */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Services.Models;

namespace Services.Interfaces.SoftwareUpdater
{
    public interface ISoftwareUpdaterService
    {
        event EventHandler<SoftwareUpdateScanResultEventArgs> ScanResult;
        Task<SoftwareUpdateScanResult> ScanAsync(CancellationToken token);
        Task<List<SoftwareUpdate>> GetSoftwareUpdatesAsync();
        Task<SoftwareUpdateResult> UpdateAppAsync(SoftwareUpdate app);
        /// <summary>Updates the program with this package id; the status alone.</summary>
        Task<SoftwareUpdateStatus> UpdateAppAsync(string id);
    }
}
