/*
 * Network settings that spyware changes: the user's proxy and automatic configuration script, DNS
 * servers set by hand on the network adapters, and hosts-file lines that send well-known sites
 * elsewhere. FixChecked puts a setting back, keeping the old value in the Rescue Center.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Services.Models;
using Services.Rescue;
using Services.TrustRating;

namespace Services.NetworkSettings
{
    public class NetworkSettingsCheck
    {
        /// <summary>Public DNS resolvers that are not a sign of tampering.</summary>
        public static readonly string[] KnownResolvers =
        {
            "8.8.8.8", "8.8.4.4", "1.1.1.1", "1.0.0.1", "9.9.9.9", "149.112.112.112", "208.67.222.222", "208.67.220.220",
            "2001:4860:4860::8888", "2001:4860:4860::8844", "2606:4700:4700::1111", "2606:4700:4700::1001"
        };

        /// <summary>Sites that spyware sends elsewhere through the hosts file: search, updates, payments.</summary>
        public static readonly string[] WatchedSites =
        {
            "google", "bing", "yahoo", "microsoft", "windowsupdate", "live.com", "paypal", "facebook", "amazon", "apple"
        };

        public string HostsPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");
        public string InternetSettingsKey { get; set; } = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        public string InterfacesKey { get; set; } = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";

        public List<NetFinding> Scan()
        {
            var found = new List<NetFinding>();
            try { Proxy(found); } catch (Exception e) when (Ignorable(e)) { }
            try { Dns(found); } catch (Exception e) when (Ignorable(e)) { }
            try { Hosts(found); } catch (Exception e) when (Ignorable(e)) { }
            return found;
        }

        private void Proxy(List<NetFinding> found)
        {
            using (var key = RescueRegistry.Open(InternetSettingsKey, false))
            {
                if (key == null) return;
                var server = key.GetValue("ProxyServer") as string;
                if (Convert.ToInt32(key.GetValue("ProxyEnable", 0)) != 0 && !string.IsNullOrEmpty(server))
                    found.Add(new NetFinding { Name = "Proxy server", Area = "proxy", Detail = server, Trust = TrustLevel.Unknown,
                        Target = InternetSettingsKey, Value = "ProxyEnable" });
                if (key.GetValue("AutoConfigURL") is string pac && pac.Length > 0)
                    found.Add(new NetFinding { Name = "Proxy configuration script", Area = "proxy", Detail = pac,
                        Trust = pac.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? TrustLevel.Suspicious : TrustLevel.Unknown,
                        Target = InternetSettingsKey, Value = "AutoConfigURL" });
            }
        }

        private void Dns(List<NetFinding> found)
        {
            using (var interfaces = RescueRegistry.Open(InterfacesKey, false))
            {
                if (interfaces == null) return;
                foreach (var name in interfaces.GetSubKeyNames())
                    using (var key = interfaces.OpenSubKey(name))
                    {
                        var servers = (key?.GetValue("NameServer") as string ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (servers.Length == 0) continue;
                        found.Add(new NetFinding { Name = "DNS servers", Area = "dns", Detail = string.Join(", ", servers), MachineWide = true,
                            Trust = servers.Any(s => !IsLocal(s) && !KnownResolvers.Contains(s)) ? TrustLevel.Dangerous : TrustLevel.Safe,
                            Target = InterfacesKey + "\\" + name, Value = "NameServer" });
                    }
            }
        }

        private void Hosts(List<NetFinding> found)
        {
            if (!File.Exists(HostsPath)) return;
            foreach (var raw in File.ReadAllLines(HostsPath))
            {
                var line = raw.Split('#')[0].Trim();
                var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2) continue;
                // Lines that send a site nowhere only block it.
                if (parts[0] == "0.0.0.0" || parts[0] == "::" || IsLoopback(parts[0])) continue;
                var hosts = parts.Skip(1).ToList();
                found.Add(new NetFinding { Name = "Hosts file entry", Area = "hosts", Detail = string.Join(" ", hosts) + " → " + parts[0], MachineWide = true,
                    Trust = hosts.Any(h => WatchedSites.Any(w => h.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)) ? TrustLevel.Dangerous : TrustLevel.Unknown,
                    Target = HostsPath, Value = raw });
            }
        }

        /// <summary>Puts the setting back: the hosts line goes, hand-set DNS returns to automatic, the proxy or script is turned off.</summary>
        public FixResult FixChecked(NetFinding finding, RescueCenter rescue)
        {
            var t = rescue.Begin("network", finding.Name);
            try
            {
                if (finding.Area == "hosts")
                {
                    var lines = File.ReadAllLines(finding.Target);
                    if (!lines.Contains(finding.Value)) { t.Discard(); return FixResult.Not(CleanSkipReason.AlreadyClean); }
                    t.KeepFile(finding.Target);
                    File.WriteAllLines(finding.Target, lines.Where(l => l != finding.Value));
                }
                else
                {
                    t.KeepRegistryValue(finding.Target, finding.Value);
                    using (var key = RescueRegistry.Open(finding.Target, true))
                    {
                        if (finding.Value == "ProxyEnable") key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                        else if (finding.Value == "NameServer") key.SetValue("NameServer", "", RegistryValueKind.String);
                        else key.DeleteValue(finding.Value, false);
                    }
                }
                t.Commit();
                return FixResult.Ok();
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is System.Security.SecurityException)
            {
                t.Discard();
                return FixResult.Not(CleanSkipReason.NeedsAdmin, e.Message);
            }
        }

        private static bool Ignorable(Exception e)
        {
            return e is IOException || e is UnauthorizedAccessException || e is System.Security.SecurityException;
        }

        private static bool IsLoopback(string address)
        {
            IPAddress ip;
            return IPAddress.TryParse(address, out ip) && IPAddress.IsLoopback(ip);
        }

        /// <summary>Loopback, private-range and link-local addresses: a router or the machine itself.</summary>
        private static bool IsLocal(string address)
        {
            IPAddress ip;
            if (!IPAddress.TryParse(address, out ip)) return false;
            if (IPAddress.IsLoopback(ip)) return true;
            if (ip.AddressFamily == AddressFamily.InterNetworkV6) return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || (ip.GetAddressBytes()[0] & 0xFE) == 0xFC;
            var b = ip.GetAddressBytes();
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
        }
    }
}
