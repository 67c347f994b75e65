/*
 * Keeps the product's Windows service running: the app restarts it when it finds it stopped (at
 * most once a minute), and when it had to do so three times within an hour it warns the user,
 * at most once a day, that something keeps closing the protection.
 */
using System;
using System.Collections.Generic;
using Services.Localization;

namespace Services
{
    public class SelfProtection
    {
        public static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(1);
        public static readonly TimeSpan Window = TimeSpan.FromHours(1);
        public static readonly TimeSpan WarnEvery = TimeSpan.FromDays(1);
        public const int RestartsBeforeWarning = 3;

        private readonly Func<DateTime> _now;
        private readonly List<DateTime> _restarts = new List<DateTime>();
        private DateTime? _lastTry;
        private DateTime? _lastWarning;

        public SelfProtection() : this(() => DateTime.UtcNow)
        {
        }

        internal SelfProtection(Func<DateTime> now)
        {
            _now = now;
        }

        public static string KeepsClosingMessage => Loc.T("Secure.SelfProtection.KeepsClosing");

        public bool ShouldRestartService(bool running)
        {
            if (running) return false;
            var now = _now();
            if (_lastTry.HasValue && now - _lastTry.Value < RetryAfter) return false;
            _lastTry = now;
            return true;
        }

        /// <summary>Records a restart; true when the user should now be warned.</summary>
        public bool RecordRestart()
        {
            var now = _now();
            _restarts.Add(now);
            _restarts.RemoveAll(t => now - t > Window);
            if (_restarts.Count < RestartsBeforeWarning) return false;
            if (_lastWarning.HasValue && now - _lastWarning.Value < WarnEvery) return false;
            _lastWarning = now;
            return true;
        }
    }
}
