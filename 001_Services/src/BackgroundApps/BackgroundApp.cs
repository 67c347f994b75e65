/*
 * One program running in the background, all its processes together: its copies, the copies left
 * running with no window, its memory, whether it is asleep (suspended), and why it must never be
 * touched, if it must not.
 */
using System;
using System.Collections.Generic;

namespace Services.BackgroundApps
{
    public class BackgroundApp
    {
        public string Name { get; set; }
        public string ExePath { get; set; }
        public List<int> Pids { get; set; } = new List<int>();
        /// <summary>Copies started on their own (not child processes of another copy).</summary>
        public long Instances { get; set; }
        /// <summary>Copies beyond what is in use: windowless ones next to a windowed one, else all but one.</summary>
        public long Leftovers { get; set; }
        public long MemoryMB { get; set; }
        public bool Sleeping { get; set; }
        public DateTime? RunningSince { get; set; }
        public bool IsBrowser { get; set; }
        /// <summary>"security", "windows", "driver", "dralerel", or null when it may be slept or closed.</summary>
        public string NeverTouch { get; set; }
        public string Status { get; set; }
        /// <summary>The copies that are leftovers, by process id.</summary>
        public List<int> LeftoverPids { get; set; } = new List<int>();
    }
}
