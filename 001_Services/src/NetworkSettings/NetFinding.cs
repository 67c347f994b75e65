/* A changed network setting (proxy, DNS, hosts entry) the spyware check found. */
using Services.TrustRating;

namespace Services.NetworkSettings
{
    public class NetFinding
    {
        public string Name { get; set; }
        /// <summary>"proxy", "dns", "hosts", ...</summary>
        public string Area { get; set; }
        public string Detail { get; set; }
        public TrustLevel Trust { get; set; }
        /// <summary>The setting belongs to the whole machine (system DNS, hosts file) rather than the user.</summary>
        public bool MachineWide { get; set; }
        /// <summary>Where it is: the hosts file, or the registry key that holds the value.</summary>
        public string Target { get; set; }
        /// <summary>The hosts line, or the name of the registry value.</summary>
        public string Value { get; set; }
    }
}
