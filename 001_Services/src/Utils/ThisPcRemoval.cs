/*
 * Takes this PC off its Pro subscription: the server releases the seat first, and only then is the
 * local copy made Free. When the server cannot be reached or refuses, nothing changes here.
 */
using System;
using System.Net;

namespace Services.Utils
{
    public static class ThisPcRemoval
    {
        public enum Outcome { Removed, Offline, Refused, Error }

        /// <param name="release">Asks the server to free this PC's seat; throws when it did not.</param>
        /// <param name="downgrade">Makes this copy Free.</param>
        /// <param name="stillPro">Whether the copy still counts as Pro.</param>
        public static Outcome Run(Action release, Action downgrade, Func<bool> stillPro, Action<string> log)
        {
            try
            {
                release();
            }
            catch (WebException e)
            {
                log?.Invoke("[license] remove this PC: server not reached (" + e.Message + ")");
                return Outcome.Offline;
            }
            catch (Exception e)
            {
                log?.Invoke("[license] remove this PC: refused (" + e.Message + ")");
                return Outcome.Refused;
            }
            try
            {
                downgrade();
                if (stillPro())
                {
                    log?.Invoke("[license] remove this PC: released on the server, but this copy still reads as Pro");
                    return Outcome.Error;
                }
            }
            catch (Exception e)
            {
                log?.Invoke("[license] remove this PC: released on the server, local downgrade failed (" + e.Message + ")");
                return Outcome.Error;
            }
            log?.Invoke("[license] this PC removed from the subscription; now Free");
            return Outcome.Removed;
        }
    }
}
