/*
 * Thins out bursts of progress updates to the screen: Ready says yes at most once per interval
 * (a tenth of a second unless given), so a flood of engine events does not swamp the UI thread.
 */
using System.Diagnostics;

namespace FennoLin.Utils
{
    public class UiUpdateThrottle
    {
        private readonly long _intervalMs;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private long _lastMs = -1;

        public UiUpdateThrottle(int intervalMs = 100)
        {
            _intervalMs = intervalMs;
        }

        /// <summary>True when an update may be shown now; the first call always may.</summary>
        public bool Ready()
        {
            var now = _clock.ElapsedMilliseconds;
            if (_lastMs >= 0 && now - _lastMs < _intervalMs)
                return false;
            _lastMs = now;
            return true;
        }
    }
}
