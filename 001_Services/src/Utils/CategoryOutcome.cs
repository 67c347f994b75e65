/*
 * How far the scan got with one result category, as the scan watchdog records it. Values grow
 * with how much is missing, so merging outcomes keeps the greatest.
 */
namespace Services.Utils
{
    public enum CategoryOutcome
    {
        /// <summary>Nothing recorded against the category.</summary>
        Checked = 0,
        /// <summary>The watchdog saw the category run to its end.</summary>
        Completed = 1,
        /// <summary>Cut off before its end (time limit, cancel, an abandoned watch).</summary>
        Unfinished = 2
    }
}
