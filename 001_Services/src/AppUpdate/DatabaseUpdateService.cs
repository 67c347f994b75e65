/*
 * Runs the spyware definitions update for the programs: the updater's automatic run and the
 * user's manual one, each flagged while it runs, with progress raised as events. The availability
 * check also records whether the definitions are current or the server could not be asked.
 */
using System;
using System.Threading.Tasks;
using Services.Interfaces;
using Services.Utils;

namespace Services.AppUpdate
{
    public class DatabaseUpdateService : IDatabaseUpdateService
    {
        private readonly ILog _logger;
        private readonly object _lock = new object();

        public DatabaseUpdateService(ILog logger)
        {
            _logger = logger;
        }

        public bool AutoUpdateRunning { get; private set; }

        public bool ManualUpdateRunning { get; set; }

        public event EventHandler<DatabaseUpdateProgressEventArgs> DatabaseUpdateProgressUpdated;

        public Task<bool> UpdateDatabase(bool isAutoUpdate)
        {
            return Task.Run(() =>
            {
                // One update at a time: a second one waits for the first to finish.
                lock (_lock)
                {
                    if (isAutoUpdate) AutoUpdateRunning = true;
                    else ManualUpdateRunning = true;
                    try
                    {
                        return new DeltaDefinitionUpdater(_logger).Update((p, m) => DatabaseUpdateProgressUpdated?.Invoke(this, new DatabaseUpdateProgressEventArgs(p, m)));
                    }
                    finally
                    {
                        if (isAutoUpdate) AutoUpdateRunning = false;
                        else ManualUpdateRunning = false;
                    }
                }
            });
        }

        public Task<bool> UpdatesAvailable()
        {
            return Task.Run(() => UpdatesAvailableSync());
        }

        public bool UpdatesAvailableSync()
        {
            try
            {
                var available = new DeltaDefinitionUpdater(_logger).Fetch().HasChanges;
                if (!available) DefinitionsHealth.RecordCurrent(DateTime.UtcNow);
                return available;
            }
            catch (Exception e)
            {
                _logger?.Warning("[Definitions] availability check failed", e);
                DefinitionsHealth.RecordFailure(DateTime.UtcNow);
                return false;
            }
        }
    }
}
