/* The "code already used on all its computers" notice: shown once for each time the seats
   became full. */
using System;

namespace Services
{
    public static class LicenseSeats
    {
        /// <summary>
        /// True when the seats are full (since has a value) and the notice was not yet shown for
        /// that moment; shownFor holds the ticks of the moment it was last shown for.
        /// </summary>
        public static bool ShouldShowNotice(DateTime? since, string shownFor)
        {
            return since.HasValue && shownFor != since.Value.Ticks.ToString();
        }
    }
}
