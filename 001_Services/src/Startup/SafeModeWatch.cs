/*
 * Polls a flag reader and calls back each time the value changes. The service uses it with
 * SafeModeFlag.IsOn to turn its protection off and on again as the main program enters and leaves
 * safe mode.
 */
using System;
using System.Threading;

namespace Services.Startup
{
    public class SafeModeWatch : IDisposable
    {
        public static readonly TimeSpan Every = TimeSpan.FromSeconds(5);

        private readonly Func<bool> _read;
        private readonly Action<bool> _changed;
        private readonly object _sync = new object();
        private Timer _timer;
        private bool _last;

        public SafeModeWatch(Func<bool> read, Action<bool> changed)
        {
            _read = read;
            _changed = changed;
        }

        public void Start()
        {
            lock (_sync)
            {
                if (_timer != null) return;
                _last = Read();
                _timer = new Timer(_ => Poll(), null, Every, Every);
            }
        }

        /// <summary>One look at the flag; the callback runs only when it differs from the last look.</summary>
        private void Poll()
        {
            bool now = Read();
            lock (_sync)
            {
                if (now == _last) return;
                _last = now;
            }
            try { _changed?.Invoke(now); } catch (Exception) { }
        }

        private bool Read()
        {
            try { return _read != null && _read(); }
            catch (Exception) { return _last; }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }
    }
}
