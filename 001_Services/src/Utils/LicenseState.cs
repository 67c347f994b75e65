/*
 * The last known plan of this copy (Pro or Free): Report is given each licence check's outcome and
 * raises Changed only when the plan differs from the last one reported.
 */
using System;

namespace Services.Utils
{
    public static class LicenseState
    {
        private static readonly object Gate = new object();
        private static bool? _pro;

        public static event Action<bool> Changed;

        public static bool? IsPro { get { lock (Gate) return _pro; } }

        public static void Report(bool pro)
        {
            lock (Gate)
            {
                if (_pro == pro) return;
                bool first = _pro == null;
                _pro = pro;
                // the first report only sets what is known
                if (first) return;
            }
            Changed?.Invoke(pro);
        }
    }
}
