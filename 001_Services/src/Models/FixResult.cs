/*
 * The outcome of fixing one finding outside the scan engine (an autostart entry, a network
 * setting): done, or not done with the reason and a detail for the results.
 */
namespace Services.Models
{
    public class FixResult
    {
        public bool Done { get; set; }
        public CleanSkipReason Reason { get; set; }
        public string Detail { get; set; }
        /// <summary>A line for the clean's notes, when the fix has more to say.</summary>
        public string Note { get; set; }

        public static FixResult Ok()
        {
            return new FixResult { Done = true };
        }

        public static FixResult Not(CleanSkipReason reason, string detail = null)
        {
            return new FixResult { Done = false, Reason = reason, Detail = detail };
        }
    }
}
