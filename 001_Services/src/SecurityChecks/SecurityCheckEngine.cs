/*
 * The Pro security checks. Scan reads the Windows settings that leave a PC open to attack (security
 * holes), ScanAntivirusStatus asks Windows Security Center whether the antivirus is on and up to date,
 * and ScanFirewallStatus reads the three firewall profiles. Each check adds an item with its current and
 * its recommended status; an item whose status differs from the recommended one is an issue.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Threading;
using Microsoft.Win32;
using Services.Localization;

namespace Services.SecurityChecks
{
    public class SecurityCheckEngine
    {
        private const string FirewallPolicy = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\";

        // The firewall's registry names for the profiles Windows shows as Domain, Private and Public.
        private static readonly string[][] Profiles =
        {
            new[] { "Domain", "DomainProfile" },
            new[] { "Private", "StandardProfile" },
            new[] { "Public", "PublicProfile" },
        };

        private readonly RegistryKey _machine;
        private readonly RegistryKey _user;

        public SecurityCheckEngine() : this(Registry.LocalMachine, Registry.CurrentUser) { }

        /// <summary>Reads the machine settings under machine and the user's under user.</summary>
        public SecurityCheckEngine(RegistryKey machine, RegistryKey user)
        {
            _machine = machine;
            _user = user;
        }

        public List<SecurityCheckItem> Items { get; } = new List<SecurityCheckItem>();

        public void Scan(CancellationToken token)
        {
            foreach (var hole in SecurityHole.All)
            {
                if (token.IsCancellationRequested) return;
                int? value = null;
                bool readable = true;
                if (hole.Machine) value = ReadInt(_machine, hole.Path, hole.Value, ref readable);
                if (value == null && hole.User) value = ReadInt(_user, hole.Path, hole.Value, ref readable);
                if (!readable) continue;
                bool on = hole.IsOn(value ?? hole.Default);
                Items.Add(new SecurityCheckItem
                {
                    Id = hole.Id,
                    Name = Loc.T("Security.Check." + hole.Id),
                    CurrentStatus = OnOff(on),
                    RecommendedStatus = OnOff(hole.RecommendOn),
                    IsIssue = on != hole.RecommendOn,
                    Repair = SecurityRepair.Fix
                });
            }
        }

        public void ScanAntivirusStatus(CancellationToken token)
        {
            List<Tuple<string, uint>> products;
            // Without Security Center (a server, or no WMI) the state is not known, and nothing is reported.
            try { products = AntivirusProducts(); }
            catch (Exception) { return; }
            if (products.Count == 0)
            {
                Items.Add(new SecurityCheckItem
                {
                    Id = "antivirus",
                    Name = Loc.T("Security.Check.antivirus"),
                    CurrentStatus = Loc.T("Security.Status.None"),
                    RecommendedStatus = OnOff(true),
                    IsIssue = true,
                    Repair = SecurityRepair.OpenSettings
                });
                return;
            }
            foreach (var p in products)
            {
                if (token.IsCancellationRequested) return;
                // productState: bits 12-13 are 01 while the product is on; bits 4-7 are 0 while its definitions are up to date.
                bool on = ((p.Item2 >> 12) & 3) == 1;
                bool current = ((p.Item2 >> 4) & 0xF) == 0;
                Items.Add(new SecurityCheckItem
                {
                    Id = "antivirus",
                    Name = p.Item1 ?? Loc.T("Security.Check.antivirus"),
                    CurrentStatus = !on ? OnOff(false) : current ? Loc.T("Security.Status.UpToDate") : Loc.T("Security.Status.OutOfDate"),
                    RecommendedStatus = Loc.T("Security.Status.UpToDate"),
                    IsIssue = !on || !current,
                    Repair = SecurityRepair.OpenSettings
                });
            }
        }

        public void ScanFirewallStatus()
        {
            foreach (var profile in Profiles)
            {
                bool readable = true;
                int? value = ReadInt(_machine, FirewallPolicy + profile[1], "EnableFirewall", ref readable);
                if (!readable) continue;
                bool on = (value ?? 1) != 0;
                Items.Add(new SecurityCheckItem
                {
                    Id = "firewall",
                    Name = Loc.T("Security.Check.firewall." + profile[0]),
                    CurrentStatus = OnOff(on),
                    RecommendedStatus = OnOff(true),
                    IsIssue = !on,
                    Repair = SecurityRepair.EnableFirewall,
                    FirewallProfile = profile[0]
                });
            }
        }

        private static string OnOff(bool on) => Loc.T(on ? "Security.Status.On" : "Security.Status.Off");

        /// <summary>The value as a number; null when the key or value is missing or not a number. readable turns false when access is refused.</summary>
        private static int? ReadInt(RegistryKey root, string path, string name, ref bool readable)
        {
            try
            {
                using (var key = root.OpenSubKey(path))
                {
                    object v = key?.GetValue(name);
                    if (v is int i) return i;
                    if (v is long l) return (int)l;
                    int parsed;
                    return v is string s && int.TryParse(s, out parsed) ? parsed : (int?)null;
                }
            }
            catch (Exception e) when (e is System.Security.SecurityException || e is UnauthorizedAccessException)
            {
                readable = false;
                return null;
            }
        }

        // Kept apart, so a runtime without System.Management fails inside the caller's try.
        private static List<Tuple<string, uint>> AntivirusProducts()
        {
            var list = new List<Tuple<string, uint>>();
            using (var searcher = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct"))
            using (var results = searcher.Get())
                foreach (ManagementBaseObject mo in results)
                    using (mo)
                        list.Add(Tuple.Create(mo["displayName"] as string, Convert.ToUInt32(mo["productState"])));
            return list;
        }
    }
}
