/* What the network monitor sees now: the connecting programs, and the blocked ones not running. */
using System.Collections.Generic;

namespace Services.NetworkMonitor
{
    public class NetMonSnapshot
    {
        /// <summary>False when the connections could not be read.</summary>
        public bool Counting { get; set; }
        public List<NetProgram> Programs { get; set; } = new List<NetProgram>();
        public List<NetProgram> BlockedNotRunning { get; set; } = new List<NetProgram>();
    }
}
