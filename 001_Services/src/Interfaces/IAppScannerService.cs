/*
 * Scans installed applications for their junk files and leftover registry entries; results come
 * through AppScanProgressUpdated.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Services.AppScanner;
using Services.Models.AppCleaner;

namespace Services.Interfaces
{
    public interface IAppScannerService
    {
        event EventHandler<AppScanProgressEventArgs> AppScanProgressUpdated;
        List<AppInfo> GetApplicationsToScan();
        Task ScanApplications(List<AppInfo> apps, CancellationToken cancellationToken);
    }
}
