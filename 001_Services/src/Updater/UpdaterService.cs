/*
 * The updater's view of updates: whether the server offers a newer program than the installed one,
 * and the automatic spyware definitions update.
 */
using Services.AppUpdate;
using Services.Interfaces;

namespace Services.Updater
{
    public class UpdaterService : IUpdaterService
    {
        private readonly ILog _logger;
        private readonly AppUpdateEngine _engine;
        private readonly IDatabaseUpdateService _databaseUpdateService;

        public UpdaterService(ILog logger, AppUpdateEngine engine, IDatabaseUpdateService databaseUpdateService)
        {
            _logger = logger;
            _engine = engine;
            _databaseUpdateService = databaseUpdateService;
        }

        public bool NewAppVersionAvailable()
        {
            return _engine.Decide(_engine.GetLatestVersion(), false) != UpdateAction.AlreadyLatest;
        }

        /// <summary>Runs as the automatic update, so a manual one started meanwhile is told to wait.</summary>
        public void UpdateSpywareDatabase()
        {
            if (!_databaseUpdateService.UpdateDatabase(true).Result)
                _logger?.Warn("[Updater] the spyware database update did not complete");
        }
    }
}
