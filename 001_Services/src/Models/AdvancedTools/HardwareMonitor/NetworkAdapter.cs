/* A network adapter: name, description, kind, hardware address, addresses, speed in Mbit/s and whether it is up. */
using System.Collections.Generic;

namespace Services.Models.AdvancedTools.HardwareMonitor
{
    public class NetworkAdapter
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public string MacAddress { get; set; }
        public List<string> IpAddresses { get; set; }
        public long SpeedMbps { get; set; }
        public bool IsConnected { get; set; }
    }
}
