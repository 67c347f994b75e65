/*
 * The evidence of use for one program: the last time the usage log saw it used or running, the last
 * UserAssist launch and the last Prefetch launch, and how the question is asked.
 */
using System;

namespace Services.Usage
{
    public class LastUsedInputs
    {
        public DateTime? LogLast { get; set; }
        public DateTime? RunningLast { get; set; }
        public DateTime? UserAssistLast { get; set; }
        public DateTime? PrefetchLast { get; set; }
        /// <summary>The program starts with Windows, so seeing it run says nothing about use.</summary>
        public bool Autostart { get; set; }
        /// <summary>Only what the user did counts: the log's use and UserAssist, not launches or sightings.</summary>
        public bool UserOnly { get; set; }
    }
}
