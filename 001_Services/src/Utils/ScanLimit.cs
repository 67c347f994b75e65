/*
 * A scan category's time budget: past the soft limit it is reported as slow, past the hard limit the
 * watchdog cuts it off and the scan goes on without it.
 */
using System;

namespace Services.Utils
{
    public class ScanLimit
    {
        public ScanLimit(TimeSpan soft, TimeSpan hard)
        {
            Soft = soft;
            Hard = hard < soft ? soft : hard;
        }

        public TimeSpan Soft { get; }
        public TimeSpan Hard { get; }

        public override string ToString()
        {
            return "soft " + Math.Round(Soft.TotalSeconds) + " s, hard " + Math.Round(Hard.TotalSeconds) + " s";
        }
    }

    /// <summary>Raised when a category scope runs out of its time.</summary>
    public class ScanCategoryCancellationException : OperationCanceledException
    {
        public ScanCategoryCancellationException(string message) : base(message)
        {
        }
    }
}
