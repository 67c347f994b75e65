/* The network monitor's settings file, written by the app and read by the service on its next look. */
using System.IO;
using Services.Admin;

namespace Services.NetworkMonitor
{
    public class NetMonSettings
    {
        public static string File => Path.Combine(ProtectionHost.DataRoot, "NetworkMonitor", "settings.json");

        /// <summary>Ask about each new program that connects out.</summary>
        public bool Alerts { get; set; } = true;

        public static NetMonSettings Load() => ProtectionHost.ReadJson<NetMonSettings>(File) ?? new NetMonSettings();
    }
}
