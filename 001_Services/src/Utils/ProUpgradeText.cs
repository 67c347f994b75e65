/*
 * The numbers and text of the Pro definitions download window: the progress kept between 0 and
 * 100, its "Downloading... n%" line, and how long to wait before the next try after failures in
 * a row (1, 2, 5, 15 minutes, then 30).
 */
using Services.Localization;
using System;

namespace Services.Utils
{
    public static class ProUpgradeText
    {
        private static readonly int[] RetryMinutes = { 1, 2, 5, 15, 30 };

        /// <summary>A percent kept within 0..100; not-a-number counts as 0.</summary>
        public static double Clamp(double percent)
        {
            if (double.IsNaN(percent)) return 0;
            return Math.Max(0, Math.Min(100, percent));
        }

        public static string Downloading(double percent)
        {
            return Loc.F("Options.Upgrade.Window.Progress", Loc.N(Math.Floor(Clamp(percent))));
        }

        public static TimeSpan RetryDelay(int failuresInARow)
        {
            int i = Math.Max(1, failuresInARow) - 1;
            return TimeSpan.FromMinutes(RetryMinutes[Math.Min(i, RetryMinutes.Length - 1)]);
        }
    }
}
