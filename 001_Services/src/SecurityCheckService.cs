/*
 * What the security findings hand to Windows: turning a firewall profile back on (netsh), and
 * opening Windows Security for the findings only it can change.
 */
using System;
using System.Diagnostics;

namespace Services
{
    public static class SecurityCheckService
    {
        /// <summary>The netsh name of a firewall profile as the security check names it; null for any other.</summary>
        public static string NetshProfile(string profile)
        {
            switch ((profile ?? "").ToLowerInvariant())
            {
                case "domain": return "domainprofile";
                case "private": return "privateprofile";
                case "public": return "publicprofile";
                default: return null;
            }
        }

        /// <summary>Turns the firewall of the profile ("Domain", "Private", "Public") on; false when it could not.</summary>
        public static bool EnableFirewallProfile(string profile)
        {
            var name = NetshProfile(profile);
            if (name == null) return false;
            try
            {
                var psi = new ProcessStartInfo("netsh", "advfirewall set " + name + " state on")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                };
                using (var p = Process.Start(psi))
                {
                    p.StandardOutput.ReadToEnd();
                    if (!p.WaitForExit(30000)) return false;
                    return p.ExitCode == 0;
                }
            }
            catch (Exception) { return false; }
        }

        public static void OpenWindowsSecurity()
        {
            try { Process.Start(new ProcessStartInfo("windowsdefender:") { UseShellExecute = true }); }
            catch (Exception) { }
        }
    }
}
