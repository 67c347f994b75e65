/*
 * Wipes drives: the free space only, or every file on the drive followed by a quick format, with
 * progress reported stage by stage for each drive.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Services.Models.Antispyware;

namespace Services.Interfaces.DriveShredder
{
    public interface IDriveShredderService
    {
        event EventHandler<DriveShredderProgressEventArgs> DriveShredderProgressUpdated;

        Task StartDriveShredding(List<SpywareOptionInfo> drives, ShredOperation operation, ShredType shredType, CancellationToken token);
        /// <summary>Stops the running shred and completes when it has stopped.</summary>
        Task CancelDriveShredding();
    }
}
