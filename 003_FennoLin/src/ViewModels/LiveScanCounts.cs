/*
 * The running counts the scan panels show while a scan is under way: registry findings, cookie
 * findings and other junk-file findings, one per fix. Spyware fixes are counted elsewhere. The
 * engines add from their own threads, so the counts are kept with interlocked updates.
 */
using System.Collections.Generic;
using System.Threading;
using Services.Definitions;
using Services.Interfaces;

namespace FennoLin.ViewModels
{
    public class LiveScanCounts
    {
        private int _registry;
        private int _cookies;
        private int _junk;

        public int Registry => Volatile.Read(ref _registry);
        public int Cookies => Volatile.Read(ref _cookies);
        public int Junk => Volatile.Read(ref _junk);

        public void Add(IEnumerable<IFix> fixes)
        {
            if (fixes == null)
                return;
            foreach (var fix in fixes)
            {
                if (fix == null)
                    continue;
                if (fix.FixType == FixTypes.Registry)
                    Interlocked.Increment(ref _registry);
                else if (fix.FixType == FixTypes.File)
                {
                    if (IsCookie(fix.ErrorType))
                        Interlocked.Increment(ref _cookies);
                    else
                        Interlocked.Increment(ref _junk);
                }
            }
        }

        public void Reset()
        {
            Interlocked.Exchange(ref _registry, 0);
            Interlocked.Exchange(ref _cookies, 0);
            Interlocked.Exchange(ref _junk, 0);
        }

        private static bool IsCookie(ErrorTypes type)
        {
            return type.ToString().IndexOf("Cookie", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
