/*
 * The answer to "when was this program last used": whether it is known, the time and the evidence
 * it comes from ("log", "userassist", "prefetch", "running", or "none" when a long enough log
 * never saw it), and the time worded for the lists.
 */
using System;

namespace Services.Usage
{
    public class LastUsedResult
    {
        public bool Known { get; set; }
        public DateTime? When { get; set; }
        public string Source { get; set; }
        public string Label { get; set; } = "";
    }
}
