/* One program in the network monitor's snapshot: its outgoing connections and whether it is blocked. */
using System.Collections.Generic;

namespace Services.NetworkMonitor
{
    public class NetProgram
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public long Connections { get; set; }
        public List<string> Remotes { get; set; } = new List<string>();
        /// <summary>Country names by remote address, where known.</summary>
        public Dictionary<string, string> Countries { get; set; } = new Dictionary<string, string>();
        public int Sent { get; set; }
        public string Trust { get; set; }
        public bool Blocked { get; set; }
    }
}
