/* The spyware definitions update, as the update page, the status screen and the updater use it. */
using System;
using System.Threading.Tasks;
using Services.AppUpdate;

namespace Services.Interfaces
{
    public interface IDatabaseUpdateService
    {
        bool AutoUpdateRunning { get; }
        bool ManualUpdateRunning { get; set; }
        event EventHandler<DatabaseUpdateProgressEventArgs> DatabaseUpdateProgressUpdated;
        Task<bool> UpdateDatabase(bool isAutoUpdate);
        Task<bool> UpdatesAvailable();
        bool UpdatesAvailableSync();
    }
}
