/*
 * Runs program update checks and downloads in the background and publishes each state to its
 * subscribers; a new subscriber gets the current state at once. A subscriber that subscribed on a
 * thread with a synchronization context (the UI thread) gets its states posted there.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Services.Interfaces;

namespace Services.AppUpdate
{
    public class AppUpdateService : IAppUpdateService
    {
        private readonly AppUpdateEngine _engine;
        private readonly List<KeyValuePair<Action<AppUpdateState>, SynchronizationContext>> _subscribers = new List<KeyValuePair<Action<AppUpdateState>, SynchronizationContext>>();
        private readonly object _lock = new object();
        private AppUpdateState _state;

        public AppUpdateService(AppUpdateEngine engine)
        {
            _engine = engine;
            _state = new AppUpdateState(this, AppUpdateStateCode.AlreadyUptodate);
        }

        public AppUpdateState State
        {
            get { lock (_lock) return _state; }
        }

        public void Subscribe(Action<AppUpdateState> onState)
        {
            lock (_lock) _subscribers.Add(new KeyValuePair<Action<AppUpdateState>, SynchronizationContext>(onState, SynchronizationContext.Current));
            onState(State);
        }

        internal void Publish(AppUpdateState state)
        {
            List<KeyValuePair<Action<AppUpdateState>, SynchronizationContext>> subscribers;
            lock (_lock)
            {
                _state = state;
                subscribers = new List<KeyValuePair<Action<AppUpdateState>, SynchronizationContext>>(_subscribers);
            }
            foreach (var s in subscribers)
            {
                if (s.Value == null || s.Value == SynchronizationContext.Current) s.Key(state);
                else s.Value.Post(_ => s.Key(state), null);
            }
        }

        /// <summary>The wait runs on a worker; a valid answer ends as up to date or available, an
        /// unreachable or unreadable one as Error.</summary>
        internal Task CheckForNewVersion()
        {
            Publish(new AppUpdateState(this, AppUpdateStateCode.Checking));
            return Task.Run(() =>
            {
                try
                {
                    var latest = _engine.GetLatestVersion();
                    if (!_engine.ValidAnswer)
                        Publish(new AppUpdateState(this, AppUpdateStateCode.Error));
                    else if (_engine.Decide(latest, false) == UpdateAction.AlreadyLatest)
                        Publish(new AppUpdateState(this, AppUpdateStateCode.AlreadyUptodate));
                    else
                        Publish(new AppUpdateAvailableState(this, latest));
                }
                catch (Exception)
                {
                    Publish(new AppUpdateState(this, AppUpdateStateCode.UnspecifiedFailure));
                }
            });
        }

        internal Task Download(Version version)
        {
            var downloading = new AppUpdateDownloadState(this, _engine, version);
            Publish(downloading);
            return Task.Run(() => downloading.DownloadAndInstallUpdate());
        }
    }
}
