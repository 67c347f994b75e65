/*
 * What a scheduled clean did with the open browsers: closed while the user was away, left for the
 * next clean, or skipped.
 */
using System.Collections.Generic;

namespace Services.Models
{
    public class ScheduledBrowserOutcome
    {
        public List<string> ClosedAway { get; } = new List<string>();
        public List<string> NextTime { get; } = new List<string>();
        public List<string> Skipped { get; } = new List<string>();
    }
}
